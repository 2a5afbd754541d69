using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Vampirizm.Tests.TestOrder", "Vampirizm.Tests")]
[assembly: TestCaseOrderer("Vampirizm.Tests.TestOrder", "Vampirizm.Tests")]

namespace Vampirizm.Tests
{
    /// <summary>
    /// The tests share one game world, so they run one at a time in one fixed order (classes, then
    /// methods, by name) and a run is the same every time.
    /// </summary>
    public sealed class TestOrder : ITestCollectionOrderer, ITestCaseOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
            => collections.OrderBy(collection => collection.DisplayName, StringComparer.Ordinal);

        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}
