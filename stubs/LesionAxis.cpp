// Stand-in for the native library LesionAxis, written from its C# caller
// (LesionMeasurementBase.LesionMeasurement). The contour points and the
// processing rectangle are in image coordinates; the contour is filled inside
// the rectangle, the horizontal axis is its longest horizontal run of inside
// pixels and the vertical axis its longest vertical run. The end points are
// written in image coordinates (all zero when nothing lies inside).
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#include <vector>

struct Point2D { int X, Y; };
struct RoiRect { int x, y, width, height; };
struct AxisPoint { Point2D horizonPt1, horizonPt2, verticalPt1, verticalPt2; };

// Longest run of non-zero pixels along rows of m: writes its first and last pixel.
static bool longestRun(const cv::Mat& m, cv::Point& a, cv::Point& b) {
    int bestLen = 0;
    for (int y = 0; y < m.rows; y++) {
        const uint8_t* r = m.ptr<uint8_t>(y);
        for (int x = 0; x < m.cols;) {
            if (!r[x]) { x++; continue; }
            int s = x;
            while (x < m.cols && r[x]) x++;
            if (x - s > bestLen) { bestLen = x - s; a = cv::Point(s, y); b = cv::Point(x - 1, y); }
        }
    }
    return bestLen > 0;
}

extern "C" void MyLesionAxisProcess(RoiRect roi, int contourLen, const Point2D* points, AxisPoint* axis) {
    if (!axis) return;
    *axis = AxisPoint{};
    if (roi.width <= 0 || roi.height <= 0 || contourLen <= 0 || !points) return;
    std::vector<cv::Point> c(contourLen);
    for (int i = 0; i < contourLen; i++) c[i] = cv::Point(points[i].X - roi.x, points[i].Y - roi.y);
    cv::Mat inside = cv::Mat::zeros(roi.height, roi.width, CV_8U);
    cv::fillPoly(inside, std::vector<std::vector<cv::Point>>{c}, cv::Scalar(255));
    cv::Point a, b;
    if (longestRun(inside, a, b)) {
        axis->horizonPt1 = Point2D{a.x + roi.x, a.y + roi.y};
        axis->horizonPt2 = Point2D{b.x + roi.x, b.y + roi.y};
    }
    if (longestRun(inside.t(), a, b)) {  // rows of the transpose are columns: (x, y) swapped
        axis->verticalPt1 = Point2D{a.y + roi.x, a.x + roi.y};
        axis->verticalPt2 = Point2D{b.y + roi.x, b.x + roi.y};
    }
}
