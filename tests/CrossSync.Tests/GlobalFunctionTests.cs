/*
 * Checks that UpdateFunctions finds each function name in Code whatever modifiers come before it,
 * in order of appearance, including a body on later lines, and that DisplayFunctions keeps the
 * whole signature.
 */
using SQLServer2MongoDb.Models;
using Xunit;

namespace CrossSync.Tests
{
    public class GlobalFunctionTests
    {
        [Fact]
        public void FunctionNamesAreFoundWhateverTheModifiers()
        {
            var model = new GlobalFunctionModel
            {
                Code = "public static int Add(int a, int b) { return a + b; }\n" +
                       "static string Trim2(string s) { return s; }\n" +
                       "bool IsEmpty(string s) { return s == null; }\n" +
                       "int Twice(int a)\n{\n    return Add(a, a);\n}\n"
            };

            model.UpdateFunctions();

            // The call to Add inside Twice is not listed again.
            Assert.Equal(new[] { "Add", "Trim2", "IsEmpty", "Twice" }, model.Functions);
            Assert.Equal("public static int Add(int a, int b)", model.DisplayFunctions[0]);
        }
    }
}
