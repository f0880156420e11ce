using System;
using System.Collections.Generic;
using System.Linq;
using Xunit.Abstractions;
using Xunit.Sdk;
[assembly: Xunit.TestCaseOrderer("ElveBex.Tests.ZzTmpOrderer", "ElveBex.Tests")]
namespace ElveBex.Tests
{
    public class ZzTmpOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            var r = new Random(int.Parse(Environment.GetEnvironmentVariable("EBSEED") ?? "1"));
            return testCases.OrderBy(t => r.Next()).ToList();
        }
    }
}
