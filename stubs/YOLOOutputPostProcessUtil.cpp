// Stand-in for the native library YOLOOutputPostProcessUtil, written from its
// C# callers (InferenceNetworkHelper.GenericYoloObjectDetectionPostProcess).
//
// Input rows (per image, AllBoxesNums of them): cx, cy, w, h (model-input
// pixels), objectness, one score per class. Output rows (MaxDet per image):
// class id, confidence, left, top, right, bottom (box / model-input size,
// clipped to [0, 1]); unused rows are zero.
//
// Steps per image: candidates (objectness >= BoxConfThres, objectness x best
// class score >= ClsConfThres, w and h >= MinBoxRatio x input width/height);
// keep the PostProcessTopk most confident (all when <= 0); union; suppression.
//
// Union (EnableUnion), same class only, in confidence order: a box absorbs a
// later box (the two become their enclosing box, keeping the first one's
// confidence) when IoU > UnionIouTh, or IoS > UnionIosTh, or the boxes overlap
// and UoB > UnionUoBth, where IoS = intersection / smaller box area and
// UoB = area of the two boxes' union / area of their enclosing box. All tests
// are strict, so a threshold of 1 (the callers' default) never fires.
//
// Suppression, greedy in confidence order: a box is dropped when it overlaps
// a kept box of the same class with IoU > IouFltth (EnableIouFilt) or
// IoS > IosFltth (EnableIosFilt), or a kept box of another class with
// IoU > IouFltthDiffCls (EnableIouFiltDiffCls) or IoS > IosFltthDiffCls
// (EnableIosFiltDiffCls).
#include <algorithm>
#include <cstdint>
#include <string>
#include <vector>

#pragma pack(push, 1)
struct YoloDetectInput {
    const float* AllDetectResult;
    float* OutputResult;
    char16_t* ErrorMsg;
    float BoxConfThres, ClsConfThres;
    int32_t BatchSize, AllBoxesNums, ClassesNums, MaxDet, ErrorMsgMaxLen, ModelInputHeight, ModelInputWidth;
    float MinBoxRatio;
    int32_t PostProcessTopk;
    float IouFltth, IosFltth, UnionIouTh, UnionIosTh, UnionUoBth, IouFltthDiffCls, IosFltthDiffCls;
    bool EnableIouFilt, EnableIosFilt, EnableUnion, EnableIouFiltDiffCls, EnableIosFiltDiffCls;
};
#pragma pack(pop)
static_assert(sizeof(YoloDetectInput) == 101, "layout must match the C# Pack=1 struct");

struct Box { float l, t, r, b, conf; int cls; };

static float area(const Box& a) { return std::max(0.0f, a.r - a.l) * std::max(0.0f, a.b - a.t); }
static float inter(const Box& a, const Box& b) {
    return std::max(0.0f, std::min(a.r, b.r) - std::max(a.l, b.l)) * std::max(0.0f, std::min(a.b, b.b) - std::max(a.t, b.t));
}
static float iou(const Box& a, const Box& b) {
    float i = inter(a, b), u = area(a) + area(b) - i;
    return u > 0 ? i / u : 0.0f;
}
static float ios(const Box& a, const Box& b) {
    float s = std::min(area(a), area(b));
    return s > 0 ? inter(a, b) / s : 0.0f;
}
static Box enclosing(const Box& a, const Box& b) {
    return Box{std::min(a.l, b.l), std::min(a.t, b.t), std::max(a.r, b.r), std::max(a.b, b.b), a.conf, a.cls};
}

static bool fail(const YoloDetectInput& in, const std::string& msg) {
    if (in.ErrorMsg && in.ErrorMsgMaxLen > 0) {
        size_t n = std::min(msg.size(), (size_t)in.ErrorMsgMaxLen - 1);
        for (size_t i = 0; i < n; i++) in.ErrorMsg[i] = (char16_t)(unsigned char)msg[i];
        in.ErrorMsg[n] = 0;
    }
    return false;
}

static bool shouldMerge(const Box& a, const Box& b, const YoloDetectInput& in) {
    if (a.cls != b.cls) return false;
    float i = inter(a, b);
    if (iou(a, b) > in.UnionIouTh || ios(a, b) > in.UnionIosTh) return true;
    float enc = area(enclosing(a, b));
    return i > 0 && enc > 0 && (area(a) + area(b) - i) / enc > in.UnionUoBth;
}

static bool suppressedBy(const Box& a, const Box& k, const YoloDetectInput& in) {
    if (a.cls == k.cls)
        return (in.EnableIouFilt && iou(a, k) > in.IouFltth) || (in.EnableIosFilt && ios(a, k) > in.IosFltth);
    return (in.EnableIouFiltDiffCls && iou(a, k) > in.IouFltthDiffCls) ||
           (in.EnableIosFiltDiffCls && ios(a, k) > in.IosFltthDiffCls);
}

extern "C" bool SelectNeededBoxes(YoloDetectInput in) {
    if (!in.AllDetectResult) return fail(in, "AllDetectResult is null");
    if (!in.OutputResult) return fail(in, "OutputResult is null");
    if (in.BatchSize <= 0 || in.AllBoxesNums < 0 || in.ClassesNums <= 0 || in.MaxDet < 0)
        return fail(in, "BatchSize and ClassesNums must be positive, AllBoxesNums and MaxDet not negative");
    if (in.ModelInputWidth <= 0 || in.ModelInputHeight <= 0) return fail(in, "model input size must be positive");

    const int rowLen = 5 + in.ClassesNums;
    const float W = (float)in.ModelInputWidth, H = (float)in.ModelInputHeight;
    std::fill(in.OutputResult, in.OutputResult + (size_t)in.BatchSize * in.MaxDet * 6, 0.0f);
    for (int b = 0; b < in.BatchSize; b++) {
        std::vector<Box> boxes;
        for (int n = 0; n < in.AllBoxesNums; n++) {
            const float* row = in.AllDetectResult + ((size_t)b * in.AllBoxesNums + n) * rowLen;
            const float* cls = row + 5;
            int best = (int)(std::max_element(cls, cls + in.ClassesNums) - cls);
            float obj = row[4], conf = obj * cls[best];
            if (obj < in.BoxConfThres || conf < in.ClsConfThres) continue;
            if (row[2] < in.MinBoxRatio * W || row[3] < in.MinBoxRatio * H) continue;
            boxes.push_back(Box{row[0] - row[2] / 2, row[1] - row[3] / 2, row[0] + row[2] / 2, row[1] + row[3] / 2, conf, best});
        }
        std::stable_sort(boxes.begin(), boxes.end(), [](const Box& x, const Box& y) { return x.conf > y.conf; });
        if (in.PostProcessTopk > 0 && (int)boxes.size() > in.PostProcessTopk) boxes.resize(in.PostProcessTopk);

        if (in.EnableUnion) {
            for (size_t i = 0; i < boxes.size(); i++) {
                for (size_t j = i + 1; j < boxes.size();) {
                    if (shouldMerge(boxes[i], boxes[j], in)) {
                        boxes[i] = enclosing(boxes[i], boxes[j]);
                        boxes.erase(boxes.begin() + j);
                        j = i + 1;  // the grown box may now reach boxes it missed
                    } else {
                        j++;
                    }
                }
            }
        }

        std::vector<Box> kept;
        for (const Box& a : boxes) {
            if ((int)kept.size() >= in.MaxDet) break;
            if (std::none_of(kept.begin(), kept.end(), [&](const Box& k) { return suppressedBy(a, k, in); }))
                kept.push_back(a);
        }
        for (size_t k = 0; k < kept.size(); k++) {
            float* o = in.OutputResult + ((size_t)b * in.MaxDet + k) * 6;
            const Box& a = kept[k];
            o[0] = (float)a.cls;
            o[1] = a.conf;
            o[2] = std::min(std::max(a.l / W, 0.0f), 1.0f);
            o[3] = std::min(std::max(a.t / H, 0.0f), 1.0f);
            o[4] = std::min(std::max(a.r / W, 0.0f), 1.0f);
            o[5] = std::min(std::max(a.b / H, 0.0f), 1.0f);
        }
    }
    if (in.ErrorMsg && in.ErrorMsgMaxLen > 0) in.ErrorMsg[0] = 0;
    return true;
}
