/*
 * Adapts a Ruby loader class, held as a dynamic object, to the IFilter interface. Feel asks the
 * class itself how well it fits a file. Load creates an instance of the class through the Ruby
 * engine and calls that instance's load method.
 */
using System;
using Contracts;
using Microsoft.Scripting.Hosting;

namespace Visualizator
{
    internal class RubyProxyFilter : IFilter
    {
        private dynamic ruby_loader_class;

        public RubyProxyFilter(dynamic loader)
        {
            ruby_loader_class = loader;
        }

        public override string ToString()
        {
            return ruby_loader_class.name;
        }

        public void Start(IStorage s)
        {
        }

        public double Feel(FileProbe p)
        {
            try
            {
                dynamic result = ruby_loader_class.feel(p);

                // Only a double counts. Any other result, including a boxed integer, falls through
                // to 0.0, and so does an exception.
                if (result is double)
                    return (double)result;
            }
            catch (Exception e)
            {
                Logger.Info(e.ToString());
            }

            return 0.0;
        }

        public bool Load(FileProbe p, IStorage s)
        {
            Logger.Info("Invoked Load on ruby class {0}", ruby_loader_class.name);
            try
            {
                dynamic rubyLoader = MainWindow.ruby_engine.Operations.CreateInstance(ruby_loader_class);
                rubyLoader.load(p);
            }
            catch (Exception e)
            {
                var svc = MainWindow.ruby_engine.GetService<ExceptionOperations>();
                string message = svc.FormatException(e);
                try
                {
                    // Cuts the formatted trace at the line break after the first mention of this
                    // class. If either IndexOf finds nothing, the resulting negative index throws
                    // and the message is kept whole.
                    message = message.Remove(message.IndexOf('\n', message.IndexOf("RubyProxyFilter")));
                }
                catch
                {
                }
                Logger.Info("Catched EXCEPTION IN SCRIPT: {0}", message);
            }
            // Reports true whether or not the script threw.
            return true;
        }
    }
}
