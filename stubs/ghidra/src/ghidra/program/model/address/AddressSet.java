// Stand-in for Ghidra (not Ghidra): the addresses from min to max, both included.
package ghidra.program.model.address;

public class AddressSet {
    private final Address min, max;

    public AddressSet(Address min, Address max) {
        this.min = min;
        this.max = max;
    }

    public Address getMinAddress() {
        return min;
    }

    public Address getMaxAddress() {
        return max;
    }
}
