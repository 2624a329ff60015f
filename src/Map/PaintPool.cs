using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace PeldeBex.Cartographer.Map;

/// <summary>
/// Runs the rows of a render across threads; the calling thread takes rows too.
/// </summary>
internal static class PaintPool
{
    /// <summary>0 picks the count from the processor count; otherwise the thread count to use.</summary>
    public static int ThreadsOverride { get; set; }

    /// <summary>Paints every row on the calling thread, one after the other.</summary>
    public static bool OldWayForTest { get; set; }

    /// <summary>How many threads the next render uses.</summary>
    public static int CurrentThreads
    {
        get
        {
            if (OldWayForTest) return 1;
            if (ThreadsOverride > 0) return ThreadsOverride;
            return Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
        }
    }

    /// <summary>Calls row(j) once for every j in 0..rows-1 and returns when all are done.</summary>
    public static void Rows(int rows, Action<int> row)
    {
        int threads = CurrentThreads;
        if (threads <= 1 || rows < 2)
        {
            for (int j = 0; j < rows; j++) row(j);
            return;
        }
        try
        {
            Parallel.For(0, rows, new ParallelOptions { MaxDegreeOfParallelism = threads }, row);
        }
        catch (AggregateException e) when (e.InnerExceptions.Count > 0)
        {
            // The first failure is thrown as itself, as it would be on one thread.
            ExceptionDispatchInfo.Capture(e.InnerExceptions[0]).Throw();
        }
    }
}
