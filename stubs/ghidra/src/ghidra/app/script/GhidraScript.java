// Stand-in for Ghidra (not Ghidra): the base of a post-script, with the members that NitroBuilder's
// ExportObjectPcode.java calls.
package ghidra.app.script;

import ghidra.program.model.address.Address;
import ghidra.program.model.listing.Instruction;
import ghidra.program.model.listing.Program;
import java.util.Arrays;

public abstract class GhidraScript {
    protected Program currentProgram;
    private String[] scriptArgs = new String[0];

    public abstract void run() throws Exception;

    /** Stand-in only: what AnalyzeHeadless hands the script before run. */
    public void set(Program program, String[] args) {
        currentProgram = program;
        scriptArgs = args;
    }

    public String[] getScriptArgs() {
        return scriptArgs;
    }

    public Address toAddr(long offset) {
        return new Address(offset);
    }

    /**
     * No decoding: each aligned 4-byte word from address to the end of its segment becomes one
     * instruction, stopping at a word already in the listing. False when address holds no bytes.
     */
    public boolean disassemble(Address address) {
        byte[] bytes = currentProgram.bytesFrom(address.getOffset());
        for (int at = 0; at + 4 <= bytes.length; at += 4) {
            Address next = toAddr(address.getOffset() + at);
            if (currentProgram.getListing().contains(next)) break;
            currentProgram.getListing().add(new Instruction(next, Arrays.copyOfRange(bytes, at, at + 4)));
        }
        return bytes.length >= 4;
    }
}
