#!/usr/bin/python3
"""Makes the tiny ONNX models the tests run (onnx 1.12: ir_version 7, opset 13).

Every model reads raw pixel values (0..255) and answers from the image content:
  classifier.onnx  image [1,3,16,16] -> prob [1,3]: softmax of (mean of the left half / 25,
                   mean of the right half / 25, 3): "left", "right" or "empty".
  detector.onnx    images [1,3,32,32] -> output0 [1,4,7], YOLO rows (cx, cy, w, h, objectness,
                   score left, score right): for each half of the image the box of its
                   pixels brighter than 127 (objectness 0.9), and a copy 1 px larger
                   (objectness 0.8) that the post-processing must suppress.
  seg_chw.onnx     x [1,1,32,32] -> mask [1,2,32,32]: background and sigmoid((x - 127.5) / 10).
  seg_hwc.onnx     x [1,1,32,32] -> mask [1,32,32,2]: the same, classes last.
  cls_f64_in.onnx, cls_f64_out.onnx, cls_8x8.onnx, cls_other_out.onnx: the classifier's names and
                   shapes but for a double input, a double output, an 8x8 input, an output named "score".
Run with Debian's python3 (python3-onnx) in this folder.
"""
import numpy as np
import onnx
from onnx import TensorProto as T, helper as h, numpy_helper as nh


def save(name, nodes, inputs, outputs, inits):
    tensors = [nh.from_array(v if isinstance(v, np.ndarray) and v.dtype == np.int64 else np.asarray(v, np.float32), k) for k, v in inits.items()]
    graph = h.make_graph(nodes, name.split(".")[0], inputs, outputs, tensors)
    model = h.make_model(graph, opset_imports=[h.make_opsetid("", 13)])
    model.ir_version = 7
    onnx.checker.check_model(model)
    onnx.save(model, name)


def vi(name, elem, shape):
    return h.make_tensor_value_info(name, elem, shape)


def classifier():
    w = np.zeros((3, 16, 16, 3), np.float32)
    w[:, :, :8, 0] = 1.0 / (3 * 16 * 8 * 25)
    w[:, :, 8:, 1] = 1.0 / (3 * 16 * 8 * 25)
    nodes = [h.make_node("Reshape", ["image", "shape"], ["flat"]),
             h.make_node("MatMul", ["flat", "w"], ["mm"]),
             h.make_node("Add", ["mm", "b"], ["logits"]),
             h.make_node("Softmax", ["logits"], ["prob"], axis=-1)]
    save("classifier.onnx", nodes, [vi("image", T.FLOAT, [1, 3, 16, 16])], [vi("prob", T.FLOAT, [1, 3])],
         {"shape": np.array([1, 768], np.int64), "w": w.reshape(768, 3), "b": [[0, 0, 3]]})


def detector():
    n = 32
    idx = np.arange(n, dtype=np.float32)
    inits = {"thr": 127.0, "one": 1.0, "big": 1e4, "half": 0.5, "o9": 0.9, "o8": 0.8, "c0": [[0.0]], "c1": [[1.0]], "ax0": np.array([0], np.int64),
             "idx": idx.reshape(1, n), "idx1": (idx + 1).reshape(1, n),
             "left": np.tile((idx < n / 2).astype(np.float32), (n, 1)).reshape(1, n, n),
             "right": np.tile((idx >= n / 2).astype(np.float32), (n, 1)).reshape(1, n, n)}
    nodes = [h.make_node("ReduceMean", ["images"], ["gray"], axes=[1], keepdims=0),
             h.make_node("Greater", ["gray", "thr"], ["gt"]),
             h.make_node("Cast", ["gt"], ["m"], to=T.FLOAT)]
    rows = []
    for side, cls in (("left", ("c1", "c0")), ("right", ("c0", "c1"))):
        p = side + "_"
        nodes.append(h.make_node("Mul", ["m", side], [p + "m"]))
        nodes.append(h.make_node("ReduceMax", [p + "m"], [p + "cols"], axes=[1], keepdims=0))
        nodes.append(h.make_node("ReduceMax", [p + "m"], [p + "rows"], axes=[2], keepdims=0))
        ends = {}
        for axis in ("cols", "rows"):
            a = p + axis
            nodes += [h.make_node("Sub", ["one", a], [a + "_not"]),
                      h.make_node("Mul", [a + "_not", "big"], [a + "_pen"]),
                      h.make_node("Add", ["idx", a + "_pen"], [a + "_lo"]),
                      h.make_node("ReduceMin", [a + "_lo"], [a + "_min"], axes=[1], keepdims=1),
                      h.make_node("Mul", ["idx1", a], [a + "_hi"]),
                      h.make_node("ReduceMax", [a + "_hi"], [a + "_max"], axes=[1], keepdims=1),
                      h.make_node("Add", [a + "_min", a + "_max"], [a + "_sum"]),
                      h.make_node("Mul", [a + "_sum", "half"], [a + "_c"]),
                      h.make_node("Sub", [a + "_max", a + "_min"], [a + "_len"]),
                      h.make_node("Add", [a + "_len", "one"], [a + "_len1"])]
            ends[axis] = a
        nodes.append(h.make_node("ReduceMax", [p + "cols"], [p + "any"], axes=[1], keepdims=1))
        c, r = ends["cols"], ends["rows"]
        for conf, size, suffix in (("o9", "_len", "a"), ("o8", "_len1", "b")):
            nodes.append(h.make_node("Mul", [p + "any", conf], [p + "obj" + suffix]))
            nodes.append(h.make_node("Concat", [c + "_c", r + "_c", c + size, r + size, p + "obj" + suffix] + list(cls), [p + "row" + suffix], axis=1))
            rows.append(p + "row" + suffix)
    nodes.append(h.make_node("Concat", rows, ["stack"], axis=0))
    nodes.append(h.make_node("Unsqueeze", ["stack", "ax0"], ["output0"]))
    save("detector.onnx", nodes, [vi("images", T.FLOAT, [1, 3, n, n])], [vi("output0", T.FLOAT, [1, 4, 7])], inits)


def segmenter(hwc):
    nodes = [h.make_node("Sub", ["x", "mid"], ["d"]),
             h.make_node("Mul", ["d", "k"], ["z"]),
             h.make_node("Sigmoid", ["z"], ["fg"]),
             h.make_node("Sub", ["one", "fg"], ["bg"]),
             h.make_node("Concat", ["bg", "fg"], ["chw"], axis=1)]
    shape = [1, 2, 32, 32]
    if hwc:
        nodes.append(h.make_node("Transpose", ["chw"], ["mask"], perm=[0, 2, 3, 1]))
        shape = [1, 32, 32, 2]
    else:
        nodes[-1].output[0] = "mask"
    save("seg_hwc.onnx" if hwc else "seg_chw.onnx", nodes, [vi("x", T.FLOAT, [1, 1, 32, 32])], [vi("mask", T.FLOAT, shape)],
         {"mid": 127.5, "k": 0.1, "one": 1.0})


def misfits():
    for name, inp, elem_in, size, out, elem_out in (("cls_f64_in.onnx", "image", T.DOUBLE, 16, "prob", T.FLOAT),
                                                     ("cls_f64_out.onnx", "image", T.FLOAT, 16, "prob", T.DOUBLE),
                                                     ("cls_8x8.onnx", "image", T.FLOAT, 8, "prob", T.FLOAT),
                                                     ("cls_other_out.onnx", "image", T.FLOAT, 16, "score", T.FLOAT)):
        nodes = [h.make_node("ReduceMean", [inp], ["m"], axes=[2, 3], keepdims=0),
                 h.make_node("Cast", ["m"], [out], to=elem_out)]
        save(name, nodes, [vi(inp, elem_in, [1, 3, size, size])], [vi(out, elem_out, [1, 3])], {})


classifier()
detector()
segmenter(False)
segmenter(True)
misfits()
