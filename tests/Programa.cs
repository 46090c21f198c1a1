// Executor dos testes: roda o xunit dentro deste processo, que recebe na linha de comando os argumentos
// -s -u -e -f que o FormEnvioNF lê de Environment.GetCommandLineArgs() (o xunit.console os recusaria).
// "--classe Nome" roda só essa classe (usado pelos testes que precisam de outra linha de comando).
using System;
using System.Linq;
using System.Threading;
using Xunit.Runners;

namespace QuavoVex.Testes
{
    public static class Programa
    {
        public static int Main(string[] args)
        {
            int i = Array.IndexOf(args, "--classe");
            // If --classe is the last argument, the name is null and the normal run is used.
            string classe = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            int aprovados = 0, falhas = 0, ignorados = 0;
            var fim = new ManualResetEvent(false);
            var mutex = new object();
            using (var executor = AssemblyRunner.WithoutAppDomain(typeof(Programa).Assembly.Location))
            {
                // Without --classe, classes whose names end in "Filho" are left out. With it, only
                // the class whose full name ends in "." plus that name runs.
                executor.TestCaseFilter = caso => classe != null
                    ? caso.TestMethod.TestClass.Class.Name.EndsWith("." + classe)
                    : !caso.TestMethod.TestClass.Class.Name.EndsWith("Filho");
                // Callbacks can arrive on runner threads, so the lock keeps the counters and
                // console lines together.
                executor.OnTestPassed = t => { lock (mutex) { aprovados++; Console.WriteLine("[OK]    " + t.TestDisplayName); } };
                executor.OnTestFailed = t => { lock (mutex) { falhas++; Console.WriteLine("[FALHA] " + t.TestDisplayName + "\n" + t.ExceptionMessage + "\n" + t.ExceptionStackTrace); } };
                executor.OnTestSkipped = t => { lock (mutex) { ignorados++; Console.WriteLine("[IGN]   " + t.TestDisplayName + ": " + t.SkipReason); } };
                executor.OnExecutionComplete = x => fim.Set();
                executor.Start(parallel: false);
                // Completion is signalled before the runner reports Idle, so the loop below waits
                // until it can be disposed.
                fim.WaitOne();
                while (executor.Status != AssemblyRunnerStatus.Idle) Thread.Sleep(100);
            }
            Console.WriteLine(aprovados + " passed, " + falhas + " failed" + (ignorados > 0 ? ", " + ignorados + " skipped" : ""));
            // Returns 1 on any failure, and also when nothing passed, such as when the filter
            // matches no test.
            return falhas == 0 && aprovados > 0 ? 0 : 1;
        }
    }
}
