// Ghidra headless post-script that BinaryPipeline.ExportRanges embeds in NitroBuilder.exe and runs as
//   -postScript ExportObjectPcode.java --ranges <ranges.tsv> <exports folder>
// Each line of ranges.tsv is one profile row: name, start, end, entry, expected digest or '-'.
// The three numbers are hexadecimal addresses in the imported program: the range covers start up
// to end, end excluded, and entry is the address inside it where disassembly begins. The script
// writes <exports>/<name>.pcode.tsv, one P-code op a line as "address<TAB>op", for each instruction
// in the range, and only after every row the empty marker file <exports>/complete.
import ghidra.app.script.GhidraScript;
import ghidra.program.model.address.AddressSet;
import ghidra.program.model.listing.Instruction;
import ghidra.program.model.listing.InstructionIterator;
import ghidra.program.model.pcode.PcodeOp;
import java.io.File;
import java.io.IOException;
import java.nio.charset.StandardCharsets;
import java.nio.file.Files;
import java.util.List;

public class ExportObjectPcode extends GhidraScript {
    @Override
    public void run() throws Exception {
        String[] args = getScriptArgs();
        if (args.length != 3 || !args[0].equals("--ranges")) throw new IllegalArgumentException("Usage: --ranges <ranges.tsv> <exports folder>");
        File exports = new File(args[2]);
        List<String> rows = Files.readAllLines(new File(args[1]).toPath(), StandardCharsets.UTF_8);
        for (String line : rows) {
            if (line.isEmpty()) continue;
            String[] row = line.split("\t");
            long start = Long.parseLong(row[1], 16), end = Long.parseLong(row[2], 16), entry = Long.parseLong(row[3], 16);
            if (end <= start || entry < start || entry >= end) throw new IllegalArgumentException("Invalid range: " + row[0]);
            disassemble(toAddr(entry));
            StringBuilder text = new StringBuilder();
            InstructionIterator instructions = currentProgram.getListing().getInstructions(new AddressSet(toAddr(start), toAddr(end - 1)), true);
            while (instructions.hasNext()) {
                Instruction instruction = instructions.next();
                for (PcodeOp op : instruction.getPcode()) text.append(instruction.getAddress()).append('\t').append(op).append('\n');
            }
            write(new File(exports, row[0] + ".pcode.tsv"), text.toString());
        }
        write(new File(exports, "complete"), "");
    }

    private static void write(File file, String text) throws IOException {
        Files.write(file.toPath(), text.getBytes(StandardCharsets.UTF_8));
    }
}
