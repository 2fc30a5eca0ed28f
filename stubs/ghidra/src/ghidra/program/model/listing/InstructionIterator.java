// Stand-in for Ghidra (not Ghidra): walks the instructions of a listing in address order.
package ghidra.program.model.listing;

import java.util.Iterator;

public interface InstructionIterator extends Iterator<Instruction>, Iterable<Instruction> {
}
