#!/bin/sh
# Builds the Ghidra stand-in (not Ghidra: a plain replacement that lets export-ranges run) into
# Ghidra/Framework/Utility/lib/Utility.jar, where NITRO_BUILDER_GHIDRA=stubs/ghidra makes
# NitroBuilder look for it. Needs a JDK (javac and jar).
set -e
cd "$(dirname "$0")"
rm -rf classes && mkdir -p classes Ghidra/Framework/Utility/lib
javac -d classes $(find src -name '*.java')
jar cf Ghidra/Framework/Utility/lib/Utility.jar -C classes .
rm -rf classes
