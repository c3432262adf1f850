/*
 * Encodes ONNX models directly as protobuf bytes. Proto appends fields as varint tags followed by
 * a varint or a length-prefixed block. Each public builder returns the finished bytes of one
 * message, and its caller nests them as a length-delimited field. Field numbers follow the ONNX
 * schema, so the tests can run models through ONNX Runtime without any weights file.
 */
namespace Belvalio.Core.Tests;

/// <summary>
/// Writes tiny ONNX models by hand, as the protobuf bytes of a ModelProto with only the fields
/// used here, so tests can run the real ONNX Runtime path without downloading any weights.
/// </summary>
internal static class TinyOnnx
{
    public static byte[] Model(byte[] input, byte[] output, byte[][] nodes, params byte[][] initializers)
    {
        // GraphProto fields: node 1, name 2, initializer 5, input 11, output 12.
        var graph = new Proto();
        foreach (var node in nodes) graph.Bytes(1, node);
        graph.String(2, "tiny");
        foreach (var tensor in initializers) graph.Bytes(5, tensor);
        // Protobuf does not require fields in number order, so input and output can come after the
        // nodes.
        graph.Bytes(11, input).Bytes(12, output);
        // ir_version 7, opset 13 of the default domain.
        return new Proto().Int(1, 7).Bytes(7, graph.ToArray()).Bytes(8, new Proto().Int(2, 13).ToArray()).ToArray();
    }

    public static byte[] Node(string op, string[] inputs, string output, params byte[][] attributes)
    {
        // NodeProto fields: input 1, output 2, op_type 4, attribute 5.
        var node = new Proto();
        foreach (var name in inputs) node.String(1, name);
        node.String(2, output).String(4, op);
        foreach (var attribute in attributes) node.Bytes(5, attribute);
        return node.ToArray();
    }

    /// <summary>An INTS attribute, such as ReduceMean's axes.</summary>
    public static byte[] Ints(string name, params long[] values)
    {
        // AttributeProto name 1 and ints 8, one tag for each value rather than packed; field 20 is
        // the type, and 7 is INTS.
        var attribute = new Proto().String(1, name);
        foreach (var v in values) attribute.Int(8, v);
        return attribute.Int(20, 7).ToArray();
    }

    public static byte[] FloatTensor(string name, long[] dims, float[] values)
    {
        var tensor = new Proto();
        // TensorProto: dims 1, data_type 2 with 1 for FLOAT, name 8, raw_data 9 holding the
        // values' bytes back to back.
        foreach (var d in dims) tensor.Int(1, d);
        return tensor.Int(2, 1).String(8, name).Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray()).ToArray();
    }

    public static byte[] Int64Tensor(string name, params long[] values)
        => new Proto().Int(1, values.Length).Int(2, 7).String(8, name).Bytes(9, values.SelectMany(BitConverter.GetBytes).ToArray()).ToArray();

    /// <summary>A float tensor input or output of a fixed shape.</summary>
    public static byte[] Value(string name, params long[] dims)
    {
        var shape = new Proto();
        // Each dimension is a Dimension message with dim_value in field 1.
        foreach (var d in dims) shape.Bytes(1, new Proto().Int(1, d).ToArray());
        var tensorType = new Proto().Int(1, 1).Bytes(2, shape.ToArray());
        // ValueInfoProto name 1 and type 2; TypeProto holds tensor_type in field 1, and that holds
        // elem_type 1 (FLOAT) and shape 2.
        return new Proto().String(1, name).Bytes(2, new Proto().Bytes(1, tensorType.ToArray()).ToArray()).ToArray();
    }

    private sealed class Proto
    {
        private readonly MemoryStream _out = new();

        public Proto Int(int field, long value)
        {
            // The tag is the field number shifted left by three with wire type 0 (varint) in the
            // low bits.
            Varint((ulong)(field << 3));
            Varint((ulong)value);
            return this;
        }

        public Proto Bytes(int field, byte[] value)
        {
            // Wire type 2 is length-delimited: tag, then byte count, then the bytes.
            Varint((ulong)(field << 3 | 2));
            Varint((ulong)value.Length);
            _out.Write(value);
            return this;
        }

        public Proto String(int field, string value) => Bytes(field, System.Text.Encoding.UTF8.GetBytes(value));

        public byte[] ToArray() => _out.ToArray();

        private void Varint(ulong value)
        {
            // Seven bits per byte, lowest first, with the high bit set on every byte but the last;
            // for example, 300 is written as 0xAC 0x02.
            for (; value >= 0x80; value >>= 7) _out.WriteByte((byte)(value | 0x80));
            _out.WriteByte((byte)value);
        }
    }
}
