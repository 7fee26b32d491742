/*
 * Compiles caller-supplied C# statements at run time and runs them. The body is wrapped as a
 * method named MemMethod inside a public class named by ClassName, and compiled in memory with one
 * shared CSharpCodeProvider and CompilerParameters. Prepare compiles once and caches the instance
 * and method so EvalPrepared can call it repeatedly with arguments. Evaluate compiles and runs a
 * parameterless body on every call. Compile errors become a CyvaRiaException holding the generated
 * source and each error text.
 */
using System;
using Microsoft.CSharp;
using System.CodeDom.Compiler;
using System.Text;
using System.Reflection;

namespace CyvaRia
{
   public sealed class Evaluator : IDisposable
   {
      #region Fields

      private readonly CSharpCodeProvider cscp;
      private readonly CompilerParameters options;
      private const string methodName = "MemMethod";
      private object instance;
      private MethodInfo methodInfo;

      #endregion

      #region Properties

      /// <summary>
      /// Must be set before Prepare or Evaluate; changing it afterwards does not affect an already
      /// prepared method.
      /// </summary>
      public string ClassName { get; set; } = "Evaluated";

      #endregion

      #region Constructors & destructor

      public Evaluator()
      {
         cscp = new CSharpCodeProvider();
         options = new CompilerParameters
         {
            GenerateInMemory = true,
            GenerateExecutable = false,
            IncludeDebugInformation = false
         };
      }

      #endregion

      /// <summary>
      /// Calling again replaces the cached instance and method, so earlier preparations are
      /// discarded. The body reads its inputs from the parameter x.
      /// </summary>
      public void Prepare(string returnType, string source)
      {
         var sb = new StringBuilder();
         sb.AppendFormat(@"using System;
                                          public class {0}
                                          {{
                                             public {1} {2}(object[] x)
                                             {{
                                                {3}
                                             }}
                                          }}", ClassName, returnType, methodName, source);

         var result = cscp.CompileAssemblyFromSource(options, sb.ToString());
         if (result.Errors.HasErrors)
         {
            var errorMessage = new StringBuilder();
            // The generated source sits between blank lines ahead of the error list so the failing
            // code can be matched against the messages.
            errorMessage.AppendFormat("{0}{1}{0}", Environment.NewLine, sb);
            foreach (CompilerError error in result.Errors)
            {
               errorMessage.AppendFormat("{0}{1}", error.ErrorText, Environment.NewLine);
            }
            throw new CyvaRiaException(errorMessage.ToString());
         }

         var type = result.CompiledAssembly.GetType(ClassName);
         methodInfo = type.GetMethod(methodName);
         instance = Activator.CreateInstance(type);
      }

      public T EvalPrepared<T>(object[] param)
      {
         if (instance == null || methodInfo == null)
         {
            throw new CyvaRiaException("Must call Prepare before EvalPrepared");
         }

         // The param array is wrapped in another array so it arrives as the single argument x
         // instead of being spread over parameters. The cast unboxes, so for a value type T must
         // be the exact returned type.
         return (T)methodInfo.Invoke(instance, new object[] { param });
      }

      /// <summary>
      /// Unlike Prepare this caches nothing, so every call compiles a new in-memory assembly.
      /// </summary>
      public T Evaluate<T>(string returnType, string source)
      {
         var sb = new StringBuilder();
         sb.AppendFormat(@"using System;
                                          public class {0}
                                          {{
                                             public {1} {2}()
                                             {{
                                                {3}
                                             }}
                                          }}", ClassName, returnType, methodName, source);

         var result = cscp.CompileAssemblyFromSource(options, sb.ToString());
         if (result.Errors.HasErrors)
         {
            var errorMessage = new StringBuilder();
            errorMessage.AppendFormat("{0}{1}{0}", Environment.NewLine, sb);
            foreach (CompilerError error in result.Errors)
            {
               errorMessage.AppendFormat("{0}{1}", error.ErrorText, Environment.NewLine);
            }
            throw new CyvaRiaException(errorMessage.ToString());
         }

         var type = result.CompiledAssembly.GetType(ClassName);
         var method = type.GetMethod(methodName);
         var instance = Activator.CreateInstance(type);

         return (T)method.Invoke(instance, null);
      }

      public string Evaluate(string source)
      {
         return Evaluate<string>("string", source);
      }

      /// <summary>
      /// A null or empty source yields "0" without compiling. Otherwise the source is an
      /// expression: "2+3" becomes "return System.Convert.ToString(2+3);", which returns "5".
      /// </summary>
      public string EvaluateNumber(string source)
      {
         if (string.IsNullOrEmpty(source))
         {
            return "0";
         }
         return Evaluate(string.Format("return System.Convert.ToString({0});", source));
      }

      // Implement IDisposable.
      public void Dispose()
      {
         cscp.Dispose();
      }
   }
}
