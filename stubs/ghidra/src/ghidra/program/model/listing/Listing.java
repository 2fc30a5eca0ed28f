// Stand-in for Ghidra (not Ghidra): the instructions made so far, by address.
package ghidra.program.model.listing;

import ghidra.program.model.address.Address;
import ghidra.program.model.address.AddressSet;
import java.util.Iterator;
import java.util.TreeMap;

public class Listing {
    private final TreeMap<Long, Instruction> instructions = new TreeMap<>();

    /** Stand-in only: records an instruction, as disassembly does. */
    public void add(Instruction instruction) {
        instructions.put(instruction.getAddress().getOffset(), instruction);
    }

    public boolean contains(Address address) {
        return instructions.containsKey(address.getOffset());
    }

    public InstructionIterator getInstructions(AddressSet set, boolean forward) {
        var range = instructions.subMap(set.getMinAddress().getOffset(), true, set.getMaxAddress().getOffset(), true);
        Iterator<Instruction> inner = (forward ? range : range.descendingMap()).values().iterator();
        return new InstructionIterator() {
            public boolean hasNext() { return inner.hasNext(); }
            public Instruction next() { return inner.next(); }
            public Iterator<Instruction> iterator() { return this; }
        };
    }
}
