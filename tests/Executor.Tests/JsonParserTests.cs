/*
 * Checks that DeserializeArguments keeps only JSON values for the workflow's in-arguments,
 * converted to each argument's type, and gives an empty result when the JSON or the workflow is
 * null.
 */
using System.Activities;
using UiPath.Shared;
using Xunit;

namespace Executor.Tests
{
    public class JsonParserTests
    {
        [Fact]
        public void TypesTheInputsByTheWorkflowsInArguments()
        {
            var workflow = new DynamicActivity
            {
                Properties =
                {
                    new DynamicActivityProperty { Name = "count", Type = typeof(InArgument<int>) },
                    new DynamicActivityProperty { Name = "missing", Type = typeof(InArgument<string>) },
                    new DynamicActivityProperty { Name = "result", Type = typeof(OutArgument<string>) }
                }
            };

            var inputs = JsonParser.DeserializeArguments(workflow, @"{ ""count"": ""3"", ""result"": ""out"", ""other"": 1 }");

            // result is an out-argument and other is undeclared, so both are dropped, and missing
            // gets no entry because the JSON lacks it.
            Assert.Equal(new[] { "count" }, inputs.Keys);
            Assert.Equal(3, Assert.IsType<int>(inputs["count"]));
            Assert.Empty(JsonParser.DeserializeArguments(workflow, null));
            Assert.Empty(JsonParser.DeserializeArguments(null, @"{ ""count"": 3 }"));
        }
    }
}
