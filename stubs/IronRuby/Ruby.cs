// Stand-in for IronRuby: this runs no Ruby. On the real DLR, a source's declarations are read (class, module, def,
// load/require, bare calls); declared methods answer nil, their bodies never run, and an undeclared bare name raises
// as Ruby's NameError would.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;

namespace IronRuby
{
    public static class Ruby
    {
        public static ScriptRuntime CreateRuntime()
        {
            var setup = new ScriptRuntimeSetup();
            setup.LanguageSetups.Add(new LanguageSetup(typeof(RubyContext).AssemblyQualifiedName, "IronRuby",
                new[] { "IronRuby", "Ruby", "rb" }, new[] { ".rb" }));
            return new ScriptRuntime(setup);
        }
    }

    /// <summary>The language context: compiles a source into a reader of its declarations.</summary>
    public class RubyContext : LanguageContext
    {
        private ICollection<string> _searchPaths = new List<string> { "." };

        public RubyContext(ScriptDomainManager manager, IDictionary<string, object> options) : base(manager)
        {
        }

        public override ICollection<string> GetSearchPaths()
        {
            return _searchPaths;
        }

        public override void SetSearchPaths(ICollection<string> paths)
        {
            _searchPaths = paths.ToList();
        }

        /// <summary>
        /// Compiling always succeeds here and reports nothing to errorSink. Unbalanced end keywords
        /// surface only as a SyntaxError when the code runs, whereas IronRuby reports syntax errors
        /// while compiling.
        /// </summary>
        public override ScriptCode CompileSourceCode(SourceUnit sourceUnit, CompilerOptions options, ErrorSink errorSink)
        {
            return new DeclarationsCode(sourceUnit, this, sourceUnit.GetCode());
        }

        internal string FindFile(string name)
        {
            var candidates = new[] { name, name + ".rb" };
            return candidates.Concat(_searchPaths.SelectMany(dir => candidates.Select(c => Path.Combine(dir, c))))
                .FirstOrDefault(File.Exists);
        }
    }

    /// <summary>A compiled source: running it declares its classes and methods in the scope and the globals.</summary>
    internal class DeclarationsCode : ScriptCode
    {
        private static readonly HashSet<string> Openers = new HashSet<string> { "class", "module", "def", "if", "unless", "while", "until", "case", "begin", "for" };
        /// <summary>Ruby's keywords that stand alone on a line: such a line is no call.</summary>
        private static readonly HashSet<string> Keywords = new HashSet<string> { "begin", "end", "else", "ensure", "rescue", "retry", "redo", "break", "next", "return", "then", "do", "nil", "true", "false", "self", "yield", "super" };
        private static readonly Regex Word = new Regex(@"""(\\.|[^""])*""|'(\\.|[^'])*'|[A-Za-z_][A-Za-z0-9_]*[?!]?");
        private readonly RubyContext _context;
        private readonly string _code;

        public DeclarationsCode(SourceUnit sourceUnit, RubyContext context, string code) : base(sourceUnit)
        {
            _context = context;
            _code = code;
        }

        public override object Run(Scope scope)
        {
            object result = null;
            RubyClass current = null;
            int depth = 0, lineNumber = 0;
            foreach (var rawLine in _code.Split('\n'))
            {
                lineNumber++;
                var line = StripComment(rawLine).Trim();
                if (line.Length == 0) continue;
                var words = Word.Matches(line).Cast<Match>().Select(m => m.Value).ToList();
                var first = words.FirstOrDefault() ?? "";
                if (depth == 0)
                {
                    current = null;
                    if ((first == "class" || first == "module") && words.Count > 1 && words[1] != "<<")
                        current = Declare(scope, words[1]);
                    else if (first == "def" && words.Count > 1)
                        Set(scope, words[1], new RubyMethod(words[1]));
                    else if ((first == "load" || first == "require") && words.Count > 1 && words[1].Length > 1 && "'\"".Contains(words[1][0]))
                        Load(scope, words[1].Substring(1, words[1].Length - 2));
                    else if (words.Count == 1 && first == line && !Keywords.Contains(first))
                        result = Call(scope, first);
                }
                else if (depth == 1 && current != null && first == "def" && words.Count > 1)
                {
                    var selfMethod = words.Count > 2 && words[1] == "self";
                    (selfMethod ? current.ClassMethods : current.InstanceMethods).Add(selfMethod ? words[2] : words[1]);
                }
                int opened = (Openers.Contains(first) && !line.StartsWith(first + ":") ? 1 : 0)
                    + (first == "while" || first == "until" || first == "for" ? 0 : words.Count(w => w == "do"));
                depth += opened - words.Count(w => w == "end");
                if (depth < 0)
                    throw new Builtins.SyntaxError(string.Format("{0}:{1}: syntax error, unexpected keyword_end", SourceUnit.Path, lineNumber));
            }
            if (depth > 0)
                throw new Builtins.SyntaxError(string.Format("{0}:{1}: syntax error, unexpected end-of-input, expecting keyword_end", SourceUnit.Path, lineNumber));
            return result;
        }

        /// <summary>
        /// Block comments (=begin to =end) and heredocs are not recognised, unlike in Ruby, so
        /// their lines are read as code and can change the depth count.
        /// </summary>
        private static string StripComment(string line)
        {
            char quote = '\0';
            for (int i = 0; i < line.Length; i++)
            {
                if (quote != '\0')
                {
                    if (line[i] == '\\') i++;
                    else if (line[i] == quote) quote = '\0';
                }
                else if (line[i] == '"' || line[i] == '\'') quote = line[i];
                else if (line[i] == '#') return line.Substring(0, i);
            }
            return line;
        }

        private RubyClass Declare(Scope scope, string name)
        {
            dynamic existing;
            var rubyClass = _context.ScopeTryGetVariable(_context.DomainManager.Globals, name, out existing) && existing is RubyClass
                ? (RubyClass)existing : new RubyClass(name);
            Set(scope, name, rubyClass);
            _context.ScopeSetVariable(_context.DomainManager.Globals, name, rubyClass);
            return rubyClass;
        }

        private void Set(Scope scope, string name, object value)
        {
            if (scope != null) _context.ScopeSetVariable(scope, name, value);
        }

        private object Call(Scope scope, string name)
        {
            dynamic value;
            if (!(scope != null && _context.ScopeTryGetVariable(scope, name, out value)) &&
                !_context.ScopeTryGetVariable(_context.DomainManager.Globals, name, out value))
                throw new MissingMemberException(string.Format("undefined local variable or method `{0}' for main:Object", name));
            return value is RubyMethod ? null : (object)value;
        }

        /// <summary>
        /// Both load and require run the file again on every call, in the caller's scope. Ruby's
        /// require loads a given file only once.
        /// </summary>
        private void Load(Scope scope, string name)
        {
            var path = _context.FindFile(name);
            if (path == null)
                throw new FileNotFoundException("cannot load such file -- " + name, name);
            _context.CreateFileUnit(path).Compile().Run(scope);
        }
    }

    /// <summary>A top-level method: calling it answers nil.</summary>
    internal class RubyMethod
    {
        public readonly string Name;

        public RubyMethod(string name)
        {
            Name = name;
        }
    }

    /// <summary>A declared class: new makes an instance; declared methods answer nil.</summary>
    internal class RubyClass : DynamicObject
    {
        public readonly string Name;
        public readonly HashSet<string> ClassMethods = new HashSet<string>();
        public readonly HashSet<string> InstanceMethods = new HashSet<string>();

        public RubyClass(string name)
        {
            Name = name;
        }

        public override bool TryCreateInstance(CreateInstanceBinder binder, object[] args, out object result)
        {
            result = new RubyInstance(this);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = binder.Name == "new" ? new RubyInstance(this) : null;
            return binder.Name == "new" || ClassMethods.Contains(binder.Name);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            return ClassMethods.Contains(binder.Name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal class RubyInstance : DynamicObject
    {
        private readonly RubyClass _class;

        public RubyInstance(RubyClass rubyClass)
        {
            _class = rubyClass;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = null;
            return _class.InstanceMethods.Contains(binder.Name);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            return _class.InstanceMethods.Contains(binder.Name);
        }

        public override string ToString()
        {
            return "#<" + _class.Name + ">";
        }
    }
}

namespace IronRuby.Builtins
{
    public class SyntaxError : Exception
    {
        public SyntaxError(string message) : base(message)
        {
        }
    }
}

namespace IronRuby.Runtime
{
    /// <summary>The Ruby view of an exception: its message and its backtrace, the lines of its stack trace.</summary>
    public class RubyExceptionData
    {
        public string Message { get; private set; }
        public List<string> Backtrace { get; private set; }

        /// <summary>
        /// Backtrace here is the .NET stack trace split into its lines, or null when the exception
        /// has none. IronRuby gives Ruby-style frames instead.
        /// </summary>
        public static RubyExceptionData GetInstance(Exception exception)
        {
            return new RubyExceptionData
            {
                Message = exception.Message,
                Backtrace = exception.StackTrace == null ? null : exception.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }
    }
}
