// Stand-in for Ghidra (not Ghidra): an address in the program's one memory space.
package ghidra.program.model.address;

public class Address implements Comparable<Address> {
    private final long offset;

    public Address(long offset) {
        this.offset = offset;
    }

    public long getOffset() {
        return offset;
    }

    @Override
    public int compareTo(Address other) {
        return Long.compareUnsigned(offset, other.offset);
    }

    @Override
    public String toString() {
        return String.format("%08x", offset);
    }
}
