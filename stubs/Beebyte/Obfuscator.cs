// Stand-in for the Beebyte Obfuscator attributes (Beebyte.Obfuscator): stand-in, markers that change nothing.
using System;

namespace Beebyte.Obfuscator {
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class SkipRenameAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class SkipAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class RenameAttribute : Attribute {
        public RenameAttribute(string target) { }
    }
}
