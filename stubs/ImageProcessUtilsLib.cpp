// Stand-in for the native library ImageProcessUtilsLib, written from its C#
// callers (MoldedImage). Images are tightly packed, `channel` bytes per pixel;
// RGB24 pixels are stored B,G,R. All functions return 0 on success.
// ExtractRGB24AsGray/AsColor compute exactly what the managed methods of the
// same names in MoldedImage compute, in the same float/double order.
#include <opencv2/core.hpp>
#include <algorithm>
#include <cmath>
#include <cstdint>

struct ImageInfo { int width, height, channel; uint8_t* data; };
struct RectInfo { int left, top, width, height; };
struct ExtractInfo {
    int meanValueType; float meanR, meanG, meanB;
    int scaleValueType; float scaleR, scaleG, scaleB;
    int normalizationType; int reverseInputChannels; int axisOrder;
};

enum { CalcMeanImage = 0, CalcMeanPerChannel = 1, UseDefinedData = 2 };
enum { CalcStdImage = 0, CalcStdPerChannel = 1, ConstantScale = 2 };
enum { NormNone = 0, MinMaxScalingImage = 1 };
enum { CHW = 0, HWC = 1 };

static bool valid(const ImageInfo* im) {
    return im && im->data && im->width > 0 && im->height > 0 && im->channel >= 1 && im->channel <= 4;
}
static cv::Mat wrap(const ImageInfo* im) {
    return cv::Mat(im->height, im->width, CV_8UC(im->channel), im->data);
}
static float gray(float r, float g, float b) { return 0.299f * r + 0.587f * g + 0.114f * b; }

extern "C" {

// Bilinear with pixel centres mapped back into the source (clamped to its
// edges), weights in double, rounded half to even: the same sums as the
// managed RawImage.Resize, so both paths give the same bytes.
int ResizeBilinear(ImageInfo* src, ImageInfo* dst) {
    if (!valid(src) || !valid(dst)) return 1;
    if (src->channel != dst->channel) return 2;
    const int c = src->channel, sw = src->width, sh = src->height;
    const double scaleX = (double)sw / dst->width, scaleY = (double)sh / dst->height;
    for (int y = 0; y < dst->height; y++) {
        double sy = std::min(std::max((y + 0.5) * scaleY - 0.5, 0.0), (double)(sh - 1));
        int y0 = (int)sy, y1 = std::min(y0 + 1, sh - 1);
        double fy = sy - y0;
        for (int x = 0; x < dst->width; x++) {
            double sx = std::min(std::max((x + 0.5) * scaleX - 0.5, 0.0), (double)(sw - 1));
            int x0 = (int)sx, x1 = std::min(x0 + 1, sw - 1);
            double fx = sx - x0;
            const uint8_t *p00 = src->data + ((size_t)y0 * sw + x0) * c, *p01 = src->data + ((size_t)y0 * sw + x1) * c;
            const uint8_t *p10 = src->data + ((size_t)y1 * sw + x0) * c, *p11 = src->data + ((size_t)y1 * sw + x1) * c;
            uint8_t* out = dst->data + ((size_t)y * dst->width + x) * c;
            for (int k = 0; k < c; k++) {
                double top = p00[k] * (1 - fx) + p01[k] * fx;
                double bottom = p10[k] * (1 - fx) + p11[k] * fx;
                out[k] = (uint8_t)std::nearbyint(top * (1 - fy) + bottom * fy);
            }
        }
    }
    return 0;
}

int FillWithPadValue(ImageInfo* img, const uint8_t* pad) {
    if (!valid(img) || !pad) return 1;
    size_t n = (size_t)img->width * img->height;
    for (size_t i = 0; i < n; i++)
        for (int c = 0; c < img->channel; c++) img->data[i * img->channel + c] = pad[c];
    return 0;
}

int CropRect(ImageInfo* src, RectInfo* r, ImageInfo* dst) {
    if (!valid(src) || !valid(dst) || !r) return 1;
    if (src->channel != dst->channel || r->width != dst->width || r->height != dst->height) return 2;
    if (r->left < 0 || r->top < 0 || r->left + r->width > src->width || r->top + r->height > src->height) return 3;
    cv::Mat out = wrap(dst);
    wrap(src)(cv::Rect(r->left, r->top, r->width, r->height)).copyTo(out);
    return 0;
}

int PasteRect(ImageInfo* src, RectInfo* r, ImageInfo* dst) {
    if (!valid(src) || !valid(dst) || !r) return 1;
    if (src->channel != dst->channel || r->width != src->width || r->height != src->height) return 2;
    if (r->left < 0 || r->top < 0 || r->left + r->width > dst->width || r->top + r->height > dst->height) return 3;
    cv::Mat roi = wrap(dst)(cv::Rect(r->left, r->top, r->width, r->height));
    wrap(src).copyTo(roi);
    return 0;
}

}  // extern "C"

// Statistics over the B,G,R image as MoldedImage.CalcMean/CalcStd/CalcMinMax do.
struct Stats {
    float meanR, meanG, meanB, meanImg;
    float scaleR, scaleG, scaleB, scaleImg;
    float minR, maxR, minG, maxG, minB, maxB, minImg, maxImg;
};

static void calcMean(const uint8_t* d, int size, Stats& s) {
    float r = 0.0f, g = 0.0f, b = 0.0f;
    for (int i = 0; i < size; i++) { b += d[3 * i]; g += d[3 * i + 1]; r += d[3 * i + 2]; }
    s.meanR = r / size; s.meanG = g / size; s.meanB = b / size;
    s.meanImg = gray(s.meanR, s.meanG, s.meanB);
}

static void calcStd(const uint8_t* d, int size, Stats& s) {
    double sr = 0.0, sg = 0.0, sb = 0.0, si = 0.0;
    for (int i = 0; i < size; i++) {
        float b = d[3 * i], g = d[3 * i + 1], r = d[3 * i + 2];
        double db = b - s.meanB, dg = g - s.meanG, dr = r - s.meanR;
        double ir = r - s.meanImg, ig = g - s.meanImg, ib = b - s.meanImg;
        sb += db * db; sg += dg * dg; sr += dr * dr;
        si += ir * ir + ig * ig + ib * ib;
    }
    s.scaleR = (float)std::sqrt(sr / size);
    s.scaleG = (float)std::sqrt(sg / size);
    s.scaleB = (float)std::sqrt(sb / size);
    s.scaleImg = (float)std::sqrt(si / (size * 3));
}

static void calcMinMax(const uint8_t* d, int size, Stats& s) {
    uint8_t mn[3] = {255, 255, 255}, mx[3] = {0, 0, 0};
    for (int i = 0; i < 3 * size; i++) {
        int c = i % 3;
        if (d[i] < mn[c]) mn[c] = d[i];
        if (d[i] > mx[c]) mx[c] = d[i];
    }
    s.minB = mn[0]; s.minG = mn[1]; s.minR = mn[2];
    s.maxB = mx[0]; s.maxG = mx[1]; s.maxR = mx[2];
    s.minImg = std::min(mn[0], std::min(mn[1], mn[2]));
    s.maxImg = std::max(mx[0], std::max(mx[1], mx[2]));
}

// Mean, scale and min/max exactly as the managed Extract methods prepare them.
static Stats prepare(const ImageInfo* src, const ExtractInfo* e) {
    Stats s{};
    int size = src->width * src->height;
    if (e->meanValueType == CalcMeanImage || e->meanValueType == CalcMeanPerChannel) {
        calcMean(src->data, size, s);
    } else {
        s.meanR = e->meanR; s.meanG = e->meanG; s.meanB = e->meanB;
        s.meanImg = gray(s.meanR, s.meanG, s.meanB);
    }
    if (e->scaleValueType == CalcStdImage || e->scaleValueType == CalcStdPerChannel) {
        calcStd(src->data, size, s);
    } else {
        s.scaleR = e->scaleR; s.scaleG = e->scaleG; s.scaleB = e->scaleB;
        s.scaleImg = gray(s.scaleR, s.scaleG, s.scaleB);
    }
    // the managed methods subtract only calculated means and divide only by calculated stds
    if (e->meanValueType == UseDefinedData) s.meanR = s.meanG = s.meanB = s.meanImg = 0.0f;
    if (e->scaleValueType == ConstantScale) s.scaleR = s.scaleG = s.scaleB = s.scaleImg = 1.0f;
    if (e->normalizationType != NormNone) {
        calcMinMax(src->data, size, s);
        s.minR -= s.meanR; s.maxR -= s.meanR; s.minG -= s.meanG; s.maxG -= s.meanG;
        s.minB -= s.meanB; s.maxB -= s.meanB; s.minImg -= s.meanImg; s.maxImg -= s.meanImg;
        s.minR /= s.scaleR; s.maxR /= s.scaleR; s.minG /= s.scaleG; s.maxG /= s.scaleG;
        s.minB /= s.scaleB; s.maxB /= s.scaleB; s.minImg /= s.scaleImg; s.maxImg /= s.scaleImg;
    }
    return s;
}

static bool validExtract(const ImageInfo* src, const float* dst, const ExtractInfo* e) {
    return valid(src) && src->channel == 3 && dst && e &&
           e->meanValueType >= 0 && e->meanValueType <= 2 &&
           e->scaleValueType >= 0 && e->scaleValueType <= 2;
}

extern "C" {

int ExtractRGB24AsGray(ImageInfo* src, float* dst, ExtractInfo* e) {
    if (!validExtract(src, dst, e)) return 1;
    Stats s = prepare(src, e);
    int size = src->width * src->height;
    for (int i = 0; i < size; i++) {
        const uint8_t* p = src->data + 3 * i;
        float v = gray(p[2], p[1], p[0]);
        v -= s.meanImg;
        v /= s.scaleImg;
        if (e->normalizationType != NormNone) v = (v - s.minImg) / (s.maxImg - s.minImg);
        dst[i] = v;
    }
    return 0;
}

int ExtractRGB24AsColor(ImageInfo* src, float* dst, ExtractInfo* e) {
    if (!validExtract(src, dst, e) || (e->axisOrder != CHW && e->axisOrder != HWC)) return 1;
    Stats s = prepare(src, e);
    // channel index 0,1,2 = B,G,R as stored in the source pixels
    bool meanImg = e->meanValueType == CalcMeanImage, stdImg = e->scaleValueType == CalcStdImage;
    bool mmImg = e->normalizationType == MinMaxScalingImage;
    float mean[3] = {meanImg ? s.meanImg : s.meanB, meanImg ? s.meanImg : s.meanG, meanImg ? s.meanImg : s.meanR};
    float scale[3] = {stdImg ? s.scaleImg : s.scaleB, stdImg ? s.scaleImg : s.scaleG, stdImg ? s.scaleImg : s.scaleR};
    float mn[3] = {mmImg ? s.minImg : s.minB, mmImg ? s.minImg : s.minG, mmImg ? s.minImg : s.minR};
    float mx[3] = {mmImg ? s.maxImg : s.maxB, mmImg ? s.maxImg : s.maxG, mmImg ? s.maxImg : s.maxR};
    int size = src->width * src->height;
    for (int c = 0; c < 3; c++) {
        int outC = e->reverseInputChannels ? c : 2 - c;
        for (int i = 0; i < size; i++) {
            float v = src->data[3 * i + c];
            v -= mean[c];
            v /= scale[c];
            if (e->normalizationType != NormNone) v = (v - mn[c]) / (mx[c] - mn[c]);
            dst[e->axisOrder == CHW ? size * outC + i : 3 * i + outC] = v;
        }
    }
    return 0;
}

}  // extern "C"
