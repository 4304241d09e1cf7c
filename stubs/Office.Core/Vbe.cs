// Stand-in for the VBA extensibility library (Microsoft.Vbe.Interop): a project's modules and their code lines, without a VBA engine.
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType { vbext_ct_StdModule = 1 }
    public enum vbext_ProcKind { vbext_pk_Proc }

    public class VBProject
    {
        public VBComponents VBComponents { get; } = new VBComponents();
    }

    public class VBComponents
    {
        List<VBComponent> l = new List<VBComponent>();
        public int Count => l.Count;
        public VBComponent Item(object index) => l[(int)index - 1];
        public VBComponent Add(vbext_ComponentType type)
        {
            var c = new VBComponent { Name = "Module" + (l.Count + 1) };
            l.Add(c);
            return c;
        }
    }

    public class VBComponent
    {
        string n;
        public string Name { get => n; internal set => CodeModule.Name = n = value; }
        public CodeModule CodeModule { get; } = new CodeModule();
    }

    // Lines are 1-based; a procedure runs from its Sub/Function line to the next one.
    public class CodeModule
    {
        List<string> l = new List<string>();
        public string Name { get; set; }
        public int CountOfLines => l.Count;
        public int CountOfDeclarationLines => Starts().DefaultIfEmpty(l.Count + 1).First() - 1;
        public void InsertLines(int line, string code) => l.InsertRange(line - 1, code.Split('\n'));
        public string get_ProcOfLine(int line, out vbext_ProcKind kind)
        {
            kind = 0;
            return Proc(Starts().Last(s => s <= line));
        }
        public int get_ProcCountLines(string procName, vbext_ProcKind kind)
        {
            var s = Starts().Append(l.Count + 1).ToList();
            var i = s.FindIndex(x => x <= l.Count && Proc(x) == procName);
            return s[i + 1] - s[i];
        }
        IEnumerable<int> Starts() => Enumerable.Range(1, l.Count).Where(i => Proc(i) != null);
        string Proc(int line)
        {
            var w = l[line - 1].Trim().Split(' ', '(').Where(x => x != "Public" && x != "Private").ToArray();
            return w.Length > 1 && (w[0] == "Sub" || w[0] == "Function") ? w[1] : null;
        }
    }
}
