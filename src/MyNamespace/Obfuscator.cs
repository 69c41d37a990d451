/*
 * Marks two empty classes with Rename attributes, each carrying a replacement name.
 */
using Beebyte.Obfuscator;

namespace MyNamespace
{
    [Rename("MovedNamespace.ObfuscatedName")]
    public class MyClass
    {
    }

    [Rename("NewName")]
    public class MyOtherClass
    {
    }
}
