// Stand-in for Ghidra (not Ghidra): no instruction semantics. The one op of an instruction copies
// its encoded word, read little-endian from the instruction's bytes, into a unique varnode.
package ghidra.program.model.pcode;

public class PcodeOp {
    private final long target, word;
    private final int size;

    public PcodeOp(long target, byte[] bytes) {
        long value = 0;
        for (int i = bytes.length - 1; i >= 0; i--) value = value << 8 | (bytes[i] & 0xff);
        this.target = target;
        this.word = value;
        this.size = bytes.length;
    }

    @Override
    public String toString() {
        return String.format("(unique, 0x%x, %d) = COPY (const, 0x%x, %d)", target, size, word, size);
    }
}
