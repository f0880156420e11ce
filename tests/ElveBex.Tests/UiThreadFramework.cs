/*
 * Replaces xUnit's test framework, through the assembly attribute, so that every test method
 * starts on one STA thread that runs a WinForms message loop. The static Ui context is created
 * when the class is first used, on a background thread that then stays in Application.Run. The
 * executor, assembly runner and collection runner each just substitute the next level's runner, so
 * that ClassRunner is the one used. ClassRunner posts each test method to that thread and hands
 * the runner the method's task.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: Xunit.TestFramework("ElveBex.Tests.UiThreadFramework", "ElveBex.Tests")]

namespace ElveBex.Tests
{
    /// <summary>
    /// Runs every test method on one STA thread with a message loop, as Excel runs the add-in on its one UI thread:
    /// what the add-in sends to its UI thread from background work (the AI runtime's synchronization context) runs
    /// there while a test waits. Under Mono every WinForms synchronization context sends to the thread that made the
    /// first one: this thread makes it before any test.
    /// </summary>
    public sealed class UiThreadFramework : XunitTestFramework
    {
        /// <summary>
        /// Created once, when the class is first used, before any test runs.
        /// </summary>
        private static readonly SynchronizationContext Ui = StartUiThread();

        private static SynchronizationContext StartUiThread()
        {
            // Carries the context made on the new thread back to the caller.
            var made = new TaskCompletionSource<SynchronizationContext>();
            var thread = new Thread(() =>
            {
                // The context is made on the STA thread itself, before the loop starts, so it
                // posts to that thread.
                made.SetResult(new WindowsFormsSynchronizationContext());
                // Application.Run with no form keeps pumping messages; IsBackground lets the
                // process end while the loop is still running.
                Application.Run();
            }) { IsBackground = true };
            // The apartment state has to be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until the new thread has made its context.
            return made.Task.Result;
        }

        public UiThreadFramework(IMessageSink sink) : base(sink) { }

        protected override ITestFrameworkExecutor CreateExecutor(AssemblyName assemblyName)
            => new Executor(assemblyName, SourceInformationProvider, DiagnosticMessageSink);

        private sealed class Executor : XunitTestFrameworkExecutor
        {
            public Executor(AssemblyName name, ISourceInformationProvider info, IMessageSink sink) : base(name, info, sink) { }

            protected override async void RunTestCases(IEnumerable<IXunitTestCase> testCases, IMessageSink sink, ITestFrameworkExecutionOptions options)
            {
                // The base signature is void, so the run is awaited inside an async void method,
                // and the runner is disposed once RunAsync completes.
                using (var runner = new AssemblyRunner(TestAssembly, testCases, DiagnosticMessageSink, sink, options)) await runner.RunAsync();
            }
        }

        private sealed class AssemblyRunner : XunitTestAssemblyRunner
        {
            public AssemblyRunner(ITestAssembly assembly, IEnumerable<IXunitTestCase> testCases, IMessageSink diagnostics, IMessageSink sink, ITestFrameworkExecutionOptions options)
                : base(assembly, testCases, diagnostics, sink, options) { }

            protected override Task<RunSummary> RunTestCollectionAsync(IMessageBus bus, ITestCollection collection, IEnumerable<IXunitTestCase> testCases, CancellationTokenSource cancel)
                => new CollectionRunner(collection, testCases, DiagnosticMessageSink, bus, TestCaseOrderer, new ExceptionAggregator(Aggregator), cancel).RunAsync();
        }

        private sealed class CollectionRunner : XunitTestCollectionRunner
        {
            public CollectionRunner(ITestCollection collection, IEnumerable<IXunitTestCase> testCases, IMessageSink diagnostics, IMessageBus bus, ITestCaseOrderer orderer, ExceptionAggregator aggregator, CancellationTokenSource cancel)
                : base(collection, testCases, diagnostics, bus, orderer, aggregator, cancel) { }

            protected override Task<RunSummary> RunTestClassAsync(ITestClass testClass, IReflectionTypeInfo @class, IEnumerable<IXunitTestCase> testCases)
                => new ClassRunner(testClass, @class, testCases, DiagnosticMessageSink, MessageBus, TestCaseOrderer, new ExceptionAggregator(Aggregator), CancellationTokenSource, CollectionFixtureMappings).RunAsync();
        }

        private sealed class ClassRunner : XunitTestClassRunner
        {
            public ClassRunner(ITestClass testClass, IReflectionTypeInfo @class, IEnumerable<IXunitTestCase> testCases, IMessageSink diagnostics, IMessageBus bus, ITestCaseOrderer orderer, ExceptionAggregator aggregator, CancellationTokenSource cancel, IDictionary<Type, object> fixtures)
                : base(testClass, @class, testCases, diagnostics, bus, orderer, aggregator, cancel, fixtures) { }

            /// <summary>The test method starts on the UI thread, with no synchronization context of the runner's.</summary>
            protected override Task<RunSummary> RunTestMethodAsync(ITestMethod testMethod, IReflectionMethodInfo method, IEnumerable<IXunitTestCase> testCases, object[] arguments)
            {
                // Holds the task of the test method started on the UI thread; Unwrap turns it into
                // the task the runner awaits.
                var started = new TaskCompletionSource<Task<RunSummary>>();
                Ui.Post(_ =>
                {
                    // With the current context cleared, awaits inside the runner do not resume
                    // through the UI context.
                    SynchronizationContext.SetSynchronizationContext(null);
                    // A synchronous throw is moved into the task, so the caller gets a faulted
                    // task instead of an exception raised on the UI thread.
                    try { started.SetResult(base.RunTestMethodAsync(testMethod, method, testCases, arguments)); }
                    catch (Exception e) { started.SetException(e); }
                }, null);
                return started.Task.Unwrap();
            }
        }
    }
}
