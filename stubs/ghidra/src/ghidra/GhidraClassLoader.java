// Stand-in for Ghidra (not Ghidra): the system class loader named by -Djava.system.class.loader;
// it leaves every class to the class path.
package ghidra;

public class GhidraClassLoader extends ClassLoader {
    public GhidraClassLoader(ClassLoader parent) {
        super(parent);
    }
}
