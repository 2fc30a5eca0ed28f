// Stand-in for Ghidra's headless analyzer (not Ghidra). It takes
//   <project folder> <project name> -import <file> [-deleteProject] [-analysisTimeoutPerFile n]
//   [-max-cpu n] -scriptPath <folder> -postScript <script.java> [script arguments...]
// loads the LC_SEGMENT segments of a thin 32-bit little-endian Mach-O at their addresses, compiles
// the post-script with the JDK's compiler and runs it against the loaded program. A failure exits 1.
package ghidra.app.util.headless;

import ghidra.app.script.GhidraScript;
import ghidra.program.model.listing.Program;
import java.io.File;
import java.net.URL;
import java.net.URLClassLoader;
import java.nio.ByteBuffer;
import java.nio.ByteOrder;
import java.nio.file.Files;
import java.util.Arrays;
import java.util.Comparator;
import javax.tools.JavaCompiler;
import javax.tools.ToolProvider;

public class AnalyzeHeadless {
    public static void main(String[] args) {
        try {
            run(args);
        } catch (Exception error) {
            System.err.println("ERROR " + error);
            System.exit(1);
        }
    }

    private static void run(String[] args) throws Exception {
        File project = new File(args[0]), classes = new File(project, args[1] + ".classes");
        String input = null, scriptPath = null, script = null;
        String[] scriptArgs = new String[0];
        boolean delete = false;
        for (int i = 2; i < args.length; i++) {
            switch (args[i]) {
                case "-import": input = args[++i]; break;
                case "-deleteProject": delete = true; break;
                case "-analysisTimeoutPerFile": case "-max-cpu": i++; break;
                case "-scriptPath": scriptPath = args[++i]; break;
                case "-postScript": script = args[++i]; scriptArgs = Arrays.copyOfRange(args, i + 1, args.length); i = args.length; break;
                default: throw new IllegalArgumentException("Unknown option " + args[i]);
            }
        }
        if (input == null || scriptPath == null || script == null) throw new IllegalArgumentException("-import, -scriptPath and -postScript are required");
        Program program = load(Files.readAllBytes(new File(input).toPath()));
        classes.mkdirs();
        try {
            JavaCompiler compiler = ToolProvider.getSystemJavaCompiler();
            if (compiler.run(null, null, null, "-d", classes.getPath(), "-cp", System.getProperty("java.class.path"), new File(scriptPath, script).getPath()) != 0) throw new IllegalStateException("Script does not compile: " + script);
            try (URLClassLoader loader = new URLClassLoader(new URL[] { classes.toURI().toURL() }, GhidraScript.class.getClassLoader())) {
                GhidraScript instance = (GhidraScript) loader.loadClass(script.replaceAll("\\.java$", "")).getDeclaredConstructor().newInstance();
                instance.set(program, scriptArgs);
                instance.run();
            }
        } finally {
            if (delete) Files.walk(classes.toPath()).sorted(Comparator.reverseOrder()).map(java.nio.file.Path::toFile).forEach(File::delete);
        }
    }

    /** Each LC_SEGMENT (command 1) puts its file bytes, fileoff to fileoff + filesize, at vmaddr. */
    private static Program load(byte[] bytes) {
        ByteBuffer file = ByteBuffer.wrap(bytes).order(ByteOrder.LITTLE_ENDIAN);
        if (bytes.length < 28 || file.getInt(0) != 0xfeedface) throw new IllegalArgumentException("Not a thin 32-bit little-endian Mach-O");
        Program program = new Program();
        int commands = file.getInt(16), position = 28;
        for (int i = 0; i < commands; i++) {
            int command = file.getInt(position), size = file.getInt(position + 4);
            if (command == 1) {
                long address = file.getInt(position + 24) & 0xffffffffL;
                int offset = file.getInt(position + 32), length = file.getInt(position + 36);
                if (length > 0) program.load(address, Arrays.copyOfRange(bytes, offset, offset + length));
            }
            position += size;
        }
        return program;
    }
}
