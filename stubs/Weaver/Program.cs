// Stands in for Mirror's weaver, run on the compiled game assembly: every [Command] method of a
// NetworkBehaviour whose body does not already send gets its body moved to UserCode_<name> and a
// new body that writes its arguments in order and sends them with SendCommandInternal, so that a
// Command called on a client runs on the server.
// Usage: Weaver <assembly> [file listing the referenced assemblies, one a line]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Weaver <assembly> [references file]");
            return 2;
        }
        string path = Path.GetFullPath(args[0]);
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(path));
        if (args.Length > 1)
            foreach (string dir in File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0)
                         .Select(l => Path.GetDirectoryName(Path.GetFullPath(l.Trim()))).Distinct())
                resolver.AddSearchDirectory(dir);

        string pdb = Path.ChangeExtension(path, ".pdb");
        bool symbols = File.Exists(pdb);
        int woven;
        string tempDll = path + ".weaving", tempPdb = pdb + ".weaving";
        using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters
               {
                   AssemblyResolver = resolver, InMemory = true, ReadSymbols = symbols, ReadingMode = ReadingMode.Immediate
               }))
        {
            var weaver = new CommandWeaver(assembly.MainModule);
            if (!weaver.FindMirror())
            {
                Console.WriteLine($"Weaver: {Path.GetFileName(path)} does not use Mirror.NetworkBehaviour; nothing to do.");
                return 0;
            }
            woven = weaver.WeaveAll();
            if (woven == 0)
            {
                Console.WriteLine($"Weaver: {Path.GetFileName(path)}: no Command to weave.");
                return 0;
            }
            var parameters = new WriterParameters { WriteSymbols = symbols };
            if (symbols)
            {
                parameters.SymbolStream = File.Create(tempPdb);
                parameters.SymbolWriterProvider = new PortablePdbWriterProvider();
            }
            using (var output = File.Create(tempDll)) assembly.Write(output, parameters);
            parameters.SymbolStream?.Dispose();
        }
        File.Move(tempDll, path, true);
        if (symbols) File.Move(tempPdb, pdb, true);
        Console.WriteLine($"Weaver: {Path.GetFileName(path)}: {woven} Commands now send to the server.");
        return 0;
    }
}
