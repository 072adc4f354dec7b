// Stand-in for the native library MaskProcessUtilsCvCore, written from its C#
// callers (InferenceNetworkHelper). Only the functions the callers reach are
// here. PostProcessContourWrap is a plain stand-in: it keeps every contour.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#include <algorithm>
#include <cfloat>
#include <climits>
#include <cstdint>
#include <numeric>
#include <vector>

struct Point2D { int X, Y; };
struct MoldedImageMetas {
    int NetImgInputHeight, NetImgInputWidth, OrigImgHeight, OrigImgWidth;
    int RoiRectTop, RoiRectLeft, RoiRectHeight, RoiRectWidth;
    int MoldTop, MoldLeft, MoldHeight, MoldWidth;
};
struct ContourSelectParam {
    int ContMinAreaInMask, ContMaxAreaInMask, ContMinAreaInOrigImg, ContMaxAreaInOrigImg, MaxNumContour;
};
struct ImageInfo { int Width, Height, Stride, Channel; };
struct IouIosDistanceInfo {
    float iouRatio, ios1Ratio, ios2Ratio, shortestDistance;
    int xDirectionDistance, yDirectionDistance;
};
struct ContourStatus { int Status; int CtrLen; Point2D* CtrPts; };  // Status: 0 Keep, 1 Remove, 2 Modify

typedef std::vector<cv::Point> Contour;

static Contour toContour(const Point2D* p, int n) {
    Contour c(n);
    for (int i = 0; i < n; i++) c[i] = cv::Point(p[i].X, p[i].Y);
    return c;
}

static void fill(cv::Mat& m, const Contour& c) {
    if (!c.empty()) cv::fillPoly(m, std::vector<Contour>{c}, cv::Scalar(255));
}

// Network-mask point to original-image point, the same float steps as the C# DenormContour.
static cv::Point denorm(cv::Point p, const MoldedImageMetas& m) {
    float kx = (float)m.RoiRectWidth / (float)m.MoldWidth;
    float ky = (float)m.RoiRectHeight / (float)m.MoldHeight;
    float x = ((float)p.x - m.MoldLeft) * kx;
    float y = ((float)p.y - m.MoldTop) * ky;
    x = std::min(std::max(x, 0.0f), (float)m.RoiRectWidth);
    y = std::min(std::max(y, 0.0f), (float)m.RoiRectHeight);
    return cv::Point((int)(x + m.RoiRectLeft), (int)(y + m.RoiRectTop));
}

extern "C" {

bool PostProcessOneMaskForSemanticSeg(const float* maskData, MoldedImageMetas m, float threshold,
                                      ContourSelectParam sel, int* contourLen, Point2D* points, float* confidence) {
    if (!maskData || m.NetImgInputWidth <= 0 || m.NetImgInputHeight <= 0 || m.MoldWidth <= 0 || m.MoldHeight <= 0 ||
        m.RoiRectWidth < 0 || m.RoiRectHeight < 0 || m.OrigImgWidth <= 0 || m.OrigImgHeight <= 0 || sel.MaxNumContour < 0)
        return false;
    if (sel.MaxNumContour == 0) return true;
    if (!contourLen || !points || !confidence) return false;
    std::fill(contourLen, contourLen + sel.MaxNumContour, 0);
    std::fill(confidence, confidence + sel.MaxNumContour, 0.0f);

    cv::Mat mask(m.NetImgInputHeight, m.NetImgInputWidth, CV_32F, const_cast<float*>(maskData));
    cv::Rect mold = cv::Rect(m.MoldLeft, m.MoldTop, m.MoldWidth, m.MoldHeight) & cv::Rect(0, 0, mask.cols, mask.rows);
    if (mold.empty()) return true;
    cv::Mat bin = mask(mold) > threshold;
    std::vector<Contour> found;
    cv::findContours(bin, found, cv::RETR_EXTERNAL, cv::CHAIN_APPROX_SIMPLE, mold.tl());

    std::vector<Contour> orig(found.size());
    std::vector<double> origArea(found.size());
    std::vector<int> kept;
    for (size_t i = 0; i < found.size(); i++) {
        double maskArea = cv::contourArea(found[i]);
        for (const cv::Point& p : found[i]) orig[i].push_back(denorm(p, m));
        origArea[i] = cv::contourArea(orig[i]);
        if (maskArea >= sel.ContMinAreaInMask && maskArea <= sel.ContMaxAreaInMask &&
            origArea[i] >= sel.ContMinAreaInOrigImg && origArea[i] <= sel.ContMaxAreaInOrigImg)
            kept.push_back((int)i);
    }
    std::stable_sort(kept.begin(), kept.end(), [&](int a, int b) { return origArea[a] > origArea[b]; });

    // the caller's point buffer holds OrigImgWidth * OrigImgHeight points
    long capacity = (long)m.OrigImgWidth * m.OrigImgHeight, used = 0;
    int out = 0;
    for (int k : kept) {
        if (out >= sel.MaxNumContour) break;
        if (used + (long)orig[k].size() > capacity) continue;
        for (const cv::Point& p : orig[k]) points[used++] = Point2D{p.x, p.y};
        cv::Mat inside = cv::Mat::zeros(mask.size(), CV_8U);
        fill(inside, found[k]);
        contourLen[out] = (int)orig[k].size();
        confidence[out] = (float)cv::mean(mask, inside)[0];
        out++;
    }
    return true;
}

void GenMaskOnImageAccordingToContours(uint8_t* image, ImageInfo info, int numContour, const int* contourLen,
                                       const Point2D* points, int kernelSize) {
    if (!image || info.Width <= 0 || info.Height <= 0 || info.Channel <= 0 || info.Stride < info.Width * info.Channel ||
        numContour < 0 || (numContour > 0 && (!contourLen || !points)))
        return;
    cv::Mat keep = cv::Mat::zeros(info.Height, info.Width, CV_8U);
    for (int i = 0, off = 0; i < numContour; off += contourLen[i], i++) fill(keep, toContour(points + off, contourLen[i]));
    if (kernelSize > 1)
        cv::dilate(keep, keep, cv::getStructuringElement(cv::MORPH_ELLIPSE, cv::Size(kernelSize, kernelSize)));
    for (int y = 0; y < info.Height; y++) {
        uint8_t* row = image + (size_t)y * info.Stride;
        const uint8_t* k = keep.ptr<uint8_t>(y);
        for (int x = 0; x < info.Width; x++)
            if (!k[x]) std::fill(row + x * info.Channel, row + (x + 1) * info.Channel, 0);
    }
}

// Results: one entry when contours1AsGroup, else one per contour of set 1.
// Areas are pixel counts of the filled contours on the imgWidth x imgHeight raster;
// shortestDistance is between the nearest pixel centres (0 when the regions overlap);
// x/y distances are the gaps between the two bounding boxes (0 when they overlap or abut).
bool PostProcessContourShortestDistanceAndIouIos(int numContour1, const Point2D* points1, const int* contourLen1,
                                                 const Point2D* points2, int contourLen2, int imgWidth, int imgHeight,
                                                 int contours1AsGroup, IouIosDistanceInfo* infos) {
    if (numContour1 < 0 || contourLen2 < 0 || imgWidth <= 0 || imgHeight <= 0 || !infos ||
        (numContour1 > 0 && (!points1 || !contourLen1)) || (contourLen2 > 0 && !points2))
        return false;
    for (int i = 0; i < numContour1; i++)
        if (contourLen1[i] < 0) return false;
    cv::Mat m2 = cv::Mat::zeros(imgHeight, imgWidth, CV_8U);
    fill(m2, toContour(points2, contourLen2));
    int area2 = cv::countNonZero(m2);
    cv::Rect box2 = cv::boundingRect(m2);

    int numOut = contours1AsGroup ? 1 : numContour1;
    for (int r = 0, off = 0; r < numOut; r++) {
        cv::Mat m1 = cv::Mat::zeros(imgHeight, imgWidth, CV_8U);
        int first = contours1AsGroup ? 0 : r, last = contours1AsGroup ? numContour1 : r + 1;
        for (int i = first; i < last; off += contourLen1[i], i++) fill(m1, toContour(points1 + off, contourLen1[i]));
        int area1 = cv::countNonZero(m1);
        int inter = cv::countNonZero(m1 & m2);
        int uni = area1 + area2 - inter;
        IouIosDistanceInfo& o = infos[r];
        o.iouRatio = uni > 0 ? (float)inter / uni : 0.0f;
        o.ios1Ratio = area1 > 0 ? (float)inter / area1 : 0.0f;
        o.ios2Ratio = area2 > 0 ? (float)inter / area2 : 0.0f;
        if (area1 == 0 || area2 == 0) {
            o.shortestDistance = FLT_MAX;
            o.xDirectionDistance = o.yDirectionDistance = INT_MAX;
            continue;
        }
        if (inter > 0) {
            o.shortestDistance = 0.0f;
        } else {
            cv::Mat dist;
            cv::distanceTransform(m1 == 0, dist, cv::DIST_L2, cv::DIST_MASK_PRECISE);
            double mn;
            cv::minMaxLoc(dist, &mn, nullptr, nullptr, nullptr, m2);
            o.shortestDistance = (float)mn;
        }
        cv::Rect box1 = cv::boundingRect(m1);
        o.xDirectionDistance = std::max(0, std::max(box1.x, box2.x) - std::min(box1.br().x, box2.br().x));
        o.yDirectionDistance = std::max(0, std::max(box1.y, box2.y) - std::min(box1.br().y, box2.br().y));
    }
    return true;
}

// Plain stand-in: marks every contour Keep and leaves its points unchanged.
bool PostProcessContourWrap(ContourStatus* statusArray, int numContour, int imgHeight, int imgWidth) {
    if (numContour < 0 || (numContour > 0 && !statusArray)) return false;
    for (int i = 0; i < numContour; i++) statusArray[i].Status = 0;
    return true;
}

}  // extern "C"
