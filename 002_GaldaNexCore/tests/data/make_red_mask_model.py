# Makes red_mask.onnx: a stand-in for the segmentation model with its shapes
# (input [1,144,256,3] RGB 0..1, output [1,144,256,1]) whose mask is the red channel.
# Run with Debian's python3-onnx: /usr/bin/python3 make_red_mask_model.py
from onnx import TensorProto, helper, numpy_helper, save
import numpy as np

const = lambda name, v: numpy_helper.from_array(np.array(v, dtype=np.int64), name)
graph = helper.make_graph(
    [helper.make_node("Slice", ["input_1", "starts", "ends", "axes"], ["mask"])],
    "red_mask",
    [helper.make_tensor_value_info("input_1", TensorProto.FLOAT, [1, 144, 256, 3])],
    [helper.make_tensor_value_info("mask", TensorProto.FLOAT, [1, 144, 256, 1])],
    [const("starts", [0]), const("ends", [1]), const("axes", [3])])
save(helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)]), "red_mask.onnx")
