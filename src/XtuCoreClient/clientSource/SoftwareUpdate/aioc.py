#!/usr/bin/env python3
"""Writes aioc.onnx beside this file: the plainest working model in place of AI Assist's trained one, which cannot be had.
Input 'data' float [1,12] holds AiAssist's features in its order; output 'ratio' int64 [1,1] is the all-core P-core ratio:
round(B + W.x), clamped to [minRatio, maxRatio] (features 10 and 11). Only protobuf's wire format is written by hand."""
import os, struct

B = 71.0
W = [0.0] * 12
W[3] = -4.0  # avgCoreVoltage, V
W[7] = -0.1  # maxCpuTemperature, C: hotter, lower ratio

def varint(n):
    out = b""
    while n > 0x7F:
        out, n = out + bytes([n & 0x7F | 0x80]), n >> 7
    return out + bytes([n])

def field(number, value):  # an int as a varint, a str or bytes length-delimited
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    value = value.encode() if isinstance(value, str) else value
    return varint(number << 3 | 2) + varint(len(value)) + value

def tensor(name, dims, values):  # TensorProto of floats
    return b"".join(field(1, d) for d in dims) + field(2, 1) + field(8, name) + field(9, struct.pack("<%df" % len(values), *values))

def node(op, inputs, output, **ints):  # NodeProto with int attributes
    attrs = b"".join(field(5, field(1, k) + field(3, v) + field(20, 2)) for k, v in ints.items())
    return field(1, b"".join(field(1, i) for i in inputs) + field(2, output) + field(4, op) + attrs)

def value_info(name, elem_type, dims):
    shape = b"".join(field(1, field(1, d)) for d in dims)
    return field(1, name) + field(2, field(1, field(1, elem_type) + field(2, shape)))

def one_hot(i):
    return [1.0 if j == i else 0.0 for j in range(12)]

graph = b"".join([
    node("MatMul", ["data", "W"], "wx"), node("Add", ["wx", "B"], "y"), node("Round", ["y"], "rounded"),
    node("MatMul", ["data", "minRatio"], "lo"), node("MatMul", ["data", "maxRatio"], "hi"),
    node("Max", ["rounded", "lo"], "floored"), node("Min", ["floored", "hi"], "clamped"),
    node("Cast", ["clamped"], "ratio", to=7),
    field(2, "aioc"),
    field(5, tensor("W", [12, 1], W)), field(5, tensor("B", [1], [B])),
    field(5, tensor("minRatio", [12, 1], one_hot(10))), field(5, tensor("maxRatio", [12, 1], one_hot(11))),
    field(11, value_info("data", 1, [1, 12])), field(12, value_info("ratio", 7, [1, 1])),
])
model = field(1, 8) + field(2, "aioc.py") + field(7, graph) + field(8, field(2, 13))
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "aioc.onnx"), "wb") as f:
    f.write(model)
