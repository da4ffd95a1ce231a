using System.Runtime.CompilerServices;

internal partial class Module1
{
    /// <summary>
    /// The module's load, run when the module is loaded, as a C++/CLI module's static constructor runs it.
    /// </summary>
    [ModuleInitializer]
    internal static unsafe void LoadModule()
    {
        LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            InitializeLanguageSupport(&languageSupport);
        }
        finally
        {
            DestructLanguageSupport(&languageSupport);
        }
    }
}
