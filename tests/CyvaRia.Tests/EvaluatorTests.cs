/*
 * Checks Evaluator, which compiles code at run time: a number expression is evaluated to text, an
 * empty one gives 0, and a prepared method body gets its inputs as the object array x.
 */
using Xunit;

namespace CyvaRia.Tests
{
	public class EvaluatorTests
	{
		[Fact]
		public void NumbersAndPreparedMethodsAreEvaluated()
		{
			using (var evaluator = new Evaluator())
			{
				Assert.Equal("6", evaluator.EvaluateNumber("2*3"));
				Assert.Equal("0", evaluator.EvaluateNumber(""));
				evaluator.Prepare("int", "return (int)x[0] + (int)x[1];");
				Assert.Equal(5, evaluator.EvalPrepared<int>(new object[] { 2, 3 }));
			}
		}

		[Fact]
		public void ACompileErrorRaisesCyvaRiaException()
		{
			using (var evaluator = new Evaluator())
			{
				var e = Assert.Throws<CyvaRiaException>(() => evaluator.EvaluateNumber("2*"));
				// The message is expected to quote the generated source, where the expression is
				// wrapped in System.Convert.ToString, so the failing expression can be found.
				Assert.Contains("System.Convert.ToString(2*)", e.Message);
				Assert.Throws<CyvaRiaException>(() => evaluator.Prepare("int", "return x;"));
			}
		}

		[Fact]
		public void EvalPreparedBeforePrepareThrows()
		{
			using (var evaluator = new Evaluator())
				Assert.Throws<CyvaRiaException>(() => evaluator.EvalPrepared<int>(new object[0]));
		}
	}
}
