// Stand-in for Ghidra (not Ghidra): an imported program, its memory as the loaded segments
// (address to bytes) and its listing.
package ghidra.program.model.listing;

import java.util.TreeMap;

public class Program {
    private final TreeMap<Long, byte[]> memory = new TreeMap<>();
    private final Listing listing = new Listing();

    /** Stand-in only: places a segment's file bytes at its address. */
    public void load(long address, byte[] bytes) {
        memory.put(address, bytes);
    }

    /** Stand-in only: the bytes of the loaded segment that holds address, from address on. */
    public byte[] bytesFrom(long address) {
        var block = memory.floorEntry(address);
        if (block == null || address - block.getKey() >= block.getValue().length) return new byte[0];
        byte[] bytes = block.getValue();
        return java.util.Arrays.copyOfRange(bytes, (int) (address - block.getKey()), bytes.length);
    }

    public Listing getListing() {
        return listing;
    }
}
