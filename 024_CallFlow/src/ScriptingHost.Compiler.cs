/*
 * Turns submitted script source into an in-memory assembly. The static constructor runs once and
 * builds the shared metadata references. Each listed assembly name is resolved first through the
 * runtime loader and then from the host's own directory, with one report line per name. Compile
 * accepts only source with a single block namespace holding a single class. It renames that
 * namespace to the given assembly name plus a process-wide counter and returns the class name and
 * the offsets needed to map diagnostics back. A successful emit is loaded into the default load
 * context; a rejected structure or a failed emit returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;

namespace CallFlow;

/// <summary>
/// Compiler part.
/// Takes given C# code, gives its namespace a unique name and constructs an in-memory CLI assembly from it.
/// </summary>
public static partial class ScriptingHost
{
    /// <summary>
    /// Maps a DN to a name that is valid as a namespace and assembly name.
    /// </summary>
    static string substituteNamespace(string dnName) => "_" + string.Join("", dnName.Select(x => x switch { '*' => "star", '+' => "plus", '#' => "hash", _ => $"{x}" })); 

    /// <summary>
    /// Supplies the code for the Function assembly
    /// </summary>
    static class Compiler                                 
    {                                                           
        /// <summary>
        /// The list of references needed
        /// </summary>
        static readonly Type[] references = new Type[]
        {
            typeof(object),
            typeof(ICallHandler),
            typeof(ScriptingHost),
            // The configuration object model scripts see through ScriptBase<T>.MyDN (the stand-in
            // assembly here, in place of the interop file named in the list below).
            typeof(SOLLAVEX.Configuration.DN)
        };

        /// <summary>
        /// List of assemblies available to compiler.
        /// </summary>
        static readonly string[] AssemblyList = new string[]
        {
             "mscorlib",
             "System",
             "System.Core",
             "System.Runtime",
             "System.Collections",
             "System.Core",
             "System.IO",
             "System.IO.FileSystem",
             "System.Runtime",
             "System.Collections",
             "Microsoft.CSharp",
             "netstandard",
             "System.Linq",
             "System.Linq.Expressions",
             "System.Linq.Parallel",
             "System.Linq.Queryable",
             "System.Net.Http",
             "Newtonsoft.Json",
             "System.Xml",
             "System.Xml.Linq",
             "System.Xml.ReaderWriter",
             "System.Xml.Serialization",
             "System.Xml.XDocument",
             "System.Xml.XmlDocument",
             "System.Xml.XmlSerializer",
             "System.Xml.XPath"  ,
             "System.Xml.XPath.XDocument",
             "System.Xml.XPath.XmlDocument",
             "System.Xml.XDocument",

             "System.Private.Xml",
             "System.Private.Xml.Linq",
             "System.Private.Uri",
             
             //SOLLAVEX specific
             "3cxpscomcpp2",
             "MailKit", 
             "MimeKit", 
             "MySqlConnector", 
             "Npgsql", 
             
             //Needed for CFD
             "System.ComponentModel",
             "System.ComponentModel.Primitives",
             "System.Data",
             "System.Data.Common",
             "System.Data.SqlClient",
             "System.Net.Primitives",
             "System.Net.Sockets",
             "System.Security.Cryptography.Algorithms",
             "System.Security.Cryptography.Primitives",
             "System.Text.RegularExpressions",
             
             "SollavexMail",
             
             "System.Threading",
             "System.Threading.Timer",
             "System.Threading.Tasks",
             "System.Threading.Tasks.Dataflow",
             
             "AWSSDK.Core",
             "AWSSDK.Polly",
             "CallFlow.CFD"
       };

        /// <summary>
        /// A readout of what got loaded - for debugging issues with loading assemblies
        /// </summary>
        public static readonly string[] AssemblyLoadReport;

        /// <summary>
        /// Runs once, before the first use of Compiler, so every compilation shares the same
        /// reference set and load report.
        /// </summary>
        static Compiler()
        {
            var loadReport = new List<string>();

            // The directory of the assembly that holds ScriptingHost, used as the fallback
            // location here and by LoadAssembly.
            compilerPath = Path.GetDirectoryName(typeof(ScriptingHost).GetTypeInfo().Assembly.Location);


            //The references
            metareferences = references.Select(x => MetadataReference.CreateFromFile(x.GetTypeInfo().Assembly.Location))
               .Union
                    (   AssemblyList.Select(x => {
                                 // Set by whichever branch ends, then recorded in finally, so each
                                 // name yields exactly one report line.
                                 string report = null;
                                 try
                                 {
                                     // Resolves the name through the runtime's normal loading,
                                     // which also loads the assembly into the process; an unknown
                                     // name throws and falls through to the directory lookup.
                                     var loc = System.Reflection.Assembly.Load(new AssemblyName(x)).Location;
                                     var rv = MetadataReference.CreateFromFile(loc);
                                     report = $"{x} - taken from referenced {loc}";
                                     return rv;
                                 }
                                 catch
                                 {
                                     try
                                     {
                                         // Fallback: "<compilerPath>/<name>.dll", for example
                                         // "MailKit" becomes MailKit.dll beside the host assembly.
                                         var alt = Path.Combine(compilerPath, x + ".dll");
                                         var rv = MetadataReference.CreateFromFile(alt);
                                         report = $"{x} - taken from compiler path {alt}";
                                         return rv;
                                     }
                                     catch
                                     {
                                         report = $"{x} - not found in references and compiler path {compilerPath} ";
                                         // A null result marks the name as unavailable and is
                                         // dropped by the Where filter below.
                                         return null;
                                     }
                                 }
                                 finally
                                 {
                                     // finally runs after the return value is computed, so the
                                     // report is added on success and on failure alike.
                                     loadReport.Add(report);
                                 }
                             })
                       )
                .Where(x => x != null).ToArray();


            // Select is deferred, so loadReport is only filled while ToArray enumerates; this copy
            // must come after that call.
            AssemblyLoadReport = loadReport.ToArray();
        }
        /// <summary>
        /// Loads "&lt;name&gt;.dll" from compilerPath into the process; any failure, such as a
        /// missing file, gives null instead of an exception.
        /// </summary>
        internal static System.Reflection.Assembly LoadAssembly(string name)
        {
            try
            {
                    return System.Reflection.Assembly.LoadFrom( System.IO.Path.Combine( compilerPath, name + ".dll") );
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Built once by the static constructor and added to every compilation.
        /// </summary>
        static IEnumerable<MetadataReference> metareferences;
        static readonly string? compilerPath;


        /// <summary>
        /// Compiles the given class code as an assembly
        /// </summary>
        public static Assembly Compile(string assemblyname, string code, out EmitResult CompilationResult, out string className, out int after, out int shift)
        {
            // Both outputs stay zero when the namespace cannot be rewritten or the changed spans
            // cannot be read.
            after = 0;
            shift = 0;
            string assName;
            var theTree = SyntaxFactory.ParseSyntaxTree("\n" + code); //compensated for line shift in err reporting!
            if (theTree.HasCompilationUnitRoot)
            {
                // The condition counts only block-form namespace declarations; a file-scoped
                // namespace is a different syntax kind and is treated like global code. Exactly
                // one namespace with exactly one directly contained class is accepted.
                var rootChildren = theTree.GetRoot().ChildNodes();
                if (rootChildren.Where(x => x.IsKind(SyntaxKind.NamespaceDeclaration)).Count() == 1 &&
                    theTree.GetRoot().ChildNodes().First(x => x.IsKind(SyntaxKind.NamespaceDeclaration)).ChildNodes().Where(x => x.IsKind(SyntaxKind.ClassDeclaration)).Count() == 1)
                {
                    //change the namespace to a unique name
                    assName = $"{assemblyname}_{Interlocked.Increment(ref currentSctiptID)}";
                    // The counter keeps names unique across compiles, so DN "100" compiled twice
                    // yields namespaces and assemblies "_100_1" and "_100_2". The class name is
                    // read afterwards from the original tree, which the rewrite leaves unchanged.
                    var rootNode = new NameSpaceRewriter(assName).Visit(theTree.GetRoot());

                    //we return the class name out

                    className = theTree.GetRoot().ChildNodes().First(x => x.IsKind(SyntaxKind.NamespaceDeclaration)).ChildNodes().
                            Where(x => x.IsKind(SyntaxKind.ClassDeclaration)).Cast<ClassDeclarationSyntax>().First().Identifier.Text;


                    //now compare the nodes .. the current and the original
                    var newTree = SyntaxFactory.ParseSyntaxTree(rootNode.GetText(null, SourceHashAlgorithm.Sha1));
                    // The changed spans locate the renamed namespace in the old and the new text.
                    var before = theTree.GetChangedSpans(newTree);
                    var after1 = newTree.GetChangedSpans(theTree);
                    // First throws when no span differs; the catch leaves after and shift at zero,
                    // so diagnostics are reported unshifted.
                    try
                    {
                        // If "MyScripts" (9 chars) at offset 11 became "_100_7" (6 chars), the old
                        // span ends at 20 and the new one at 17, so after is 17 and shift is 3.
                        after = after1.First().End;
                        shift = before.First().End - after1.First().End;
                    }
                    catch
                    {
                        //nojoy with that, just match lines
                    }

                    // The tree that is compiled is the reparsed, renamed text, so compiler
                    // positions refer to it and must be moved by shift to match the submitted
                    // code.
                    theTree = newTree;
                }
                else
                {
                    // the user has written global code
                    className = null;
                    // A null result, as opposed to a failed emit, tells the caller the structure
                    // was rejected without compiling.
                    CompilationResult = null;
                    return null;
                }
            }
            else
            {
                // the user has written global code
                className = null;
                CompilationResult = null;
                return null;
            }
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);


            // The assembly name equals the rewritten namespace, so the caller can find the class
            // as "<assembly name>.<class name>".
            var compilation = CSharpCompilation.Create(assName, null, null, null).WithOptions(options);
            compilation = compilation.AddReferences(metareferences);
            compilation = compilation.AddSyntaxTrees(theTree);


            // The assembly is loaded from the stream before the using disposes it at method exit.
            using var ms = new MemoryStream();

            // The result carries diagnostics, including warnings, whether or not the emit
            // succeeds.
            CompilationResult = compilation.Emit(ms);

            if (CompilationResult.Success)
            {
                // Emit leaves the position at the end of the image, so it must be rewound before
                // loading.
                ms.Seek(0, SeekOrigin.Begin);
                // The unique assembly and namespace names let every compile of the same script
                // load side by side in the default context.
                return AssemblyLoadContext.Default.LoadFromStream(ms);
            }
            // Compile errors: null assembly, but CompilationResult holds the diagnostics.
            return null;
        }

        /// <summary>
        /// This is needed to rewrite the namespace in the script, with a uniqe name
        /// otherwise repeated calls to Compile will fail for the same
        /// namespace....so we change the namespace name to something unique:
        /// the assembly name with a counter that simply gets incremented every time we compile
        /// </summary>
        public class NameSpaceRewriter : CSharpSyntaxRewriter
        {
            public NameSpaceRewriter() : base(true) { }
            string Override { get; }
            public string RootClassName { get; private set; }
            /// <summary>
            /// Trivia is not visited; the new name takes over the original name's surrounding
            /// trivia instead.
            /// </summary>
            public NameSpaceRewriter(string name) : base(false)
            {
                Override = name;
            }

            /// <summary>
            /// Returns without visiting deeper, so namespaces nested inside the top-level one keep
            /// their names.
            /// </summary>
            public override SyntaxNode VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
            {
                // The whole declared name is replaced, so a dotted name such as A.B becomes the
                // single new name as well.
                var n = node.Name;
                // Copying the trivia keeps spacing identical, so only the name's characters differ
                // between the texts, which keeps the changed spans narrow.
                return node.ReplaceNode(n, SyntaxFactory.ParseName(Override).WithLeadingTrivia(n.GetLeadingTrivia()).WithTrailingTrivia(n.GetTrailingTrivia()));
            }
        }
    }                                         
}                                             
