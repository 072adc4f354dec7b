// Stand-in for the native library CvCropUltImgRegion, written from its C#
// caller (UsImageRegionSegHelper.CropWithCvCore). imgInfoIn = width, height,
// stride (bytes), channels; rectInfoOut = left, top, width, height of the
// bounding box of the largest 8-connected region of non-black pixels (any of
// the first three channels non-zero). Returns false when there is none.
#include <opencv2/core.hpp>
#include <opencv2/imgproc.hpp>
#include <algorithm>
#include <cstdint>

extern "C" bool CropImage(const uint8_t* data, const int* imgInfoIn, int* rectInfoOut) {
    if (!data || !imgInfoIn || !rectInfoOut) return false;
    int w = imgInfoIn[0], h = imgInfoIn[1], stride = imgInfoIn[2], ch = imgInfoIn[3];
    if (w <= 0 || h <= 0 || ch < 1 || ch > 4 || stride < w * ch) return false;
    cv::Mat mask(h, w, CV_8U);
    int colour = std::min(ch, 3);
    for (int y = 0; y < h; y++) {
        const uint8_t* row = data + (size_t)y * stride;
        for (int x = 0; x < w; x++)
            mask.at<uint8_t>(y, x) = std::any_of(row + x * ch, row + x * ch + colour, [](uint8_t v) { return v != 0; });
    }
    cv::Mat labels, stats, centroids;
    int n = cv::connectedComponentsWithStats(mask, labels, stats, centroids, 8, CV_32S);
    int best = 0;
    for (int i = 1; i < n; i++)
        if (best == 0 || stats.at<int>(i, cv::CC_STAT_AREA) > stats.at<int>(best, cv::CC_STAT_AREA)) best = i;
    if (best == 0) return false;
    rectInfoOut[0] = stats.at<int>(best, cv::CC_STAT_LEFT);
    rectInfoOut[1] = stats.at<int>(best, cv::CC_STAT_TOP);
    rectInfoOut[2] = stats.at<int>(best, cv::CC_STAT_WIDTH);
    rectInfoOut[3] = stats.at<int>(best, cv::CC_STAT_HEIGHT);
    return true;
}
