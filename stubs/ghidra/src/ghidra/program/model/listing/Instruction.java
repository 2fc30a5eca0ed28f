// Stand-in for Ghidra (not Ghidra): a 4-byte word of the loaded program, never decoded.
package ghidra.program.model.listing;

import ghidra.program.model.address.Address;
import ghidra.program.model.pcode.PcodeOp;

public class Instruction {
    private final Address address;
    private final byte[] bytes;

    public Instruction(Address address, byte[] bytes) {
        this.address = address;
        this.bytes = bytes;
    }

    public Address getAddress() {
        return address;
    }

    public PcodeOp[] getPcode() {
        return new PcodeOp[] { new PcodeOp(address.getOffset(), bytes) };
    }
}
