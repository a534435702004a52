using Zenmelio.Capture;

namespace Zenmelio.Game;

/// <summary>The start: captures or replays the game's traffic through the pipeline, then shows what the trackers hold.</summary>
public static class Program
{
    private const string Usage = "usage: Zenmelio capture [--record FILE] [--data DIR] | Zenmelio replay FILE [--data DIR]";

    public static int Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, press) =>
        {
            press.Cancel = true;
            stop.Cancel();
        };
        return Run(args, Console.Out, Console.Error, stop.Token);
    }

    /// <summary>Runs one command; a capture runs until <paramref name="stop"/> is cancelled.</summary>
    public static int Run(string[] args, TextWriter output, TextWriter errors, CancellationToken stop)
    {
        var command = args.FirstOrDefault();
        if (command is not ("capture" or "replay") || command == "replay" && args.Length < 2)
        {
            errors.WriteLine(Usage);
            return 2;
        }

        var pipeline = new Pipeline(Path.Combine(AppContext.BaseDirectory, "data"),
            Option(args, "--data") ?? "zenmelio-data", output, errors);
        if (command == "replay")
        {
            pipeline.Replay(CaptureFileWriter.Read(args[1]));
        }
        else
        {
            using var recorder = Option(args, "--record") is { } file ? new CaptureFileWriter(file) : null;
            var session = new CaptureSession();
            session.Message += message =>
            {
                recorder?.Write(message);
                lock (pipeline)
                {
                    pipeline.Message(message);
                }
            };
            session.Connection += change =>
            {
                recorder?.Write(change);
                lock (pipeline)
                {
                    pipeline.Connection(change);
                }
            };
            session.Error += error => errors.WriteLine(error.Message);
            session.Start();
            stop.WaitHandle.WaitOne();
            session.Dispose();
            output.WriteLine($"Datagrams: {session.Datagrams}, dropped: {session.Dropped}, game ports: {string.Join(", ", session.GamePorts)}");
        }

        lock (pipeline)
        {
            pipeline.Save();
            output.WriteLine(pipeline.Summary());
        }

        return 0;
    }

    private static string? Option(string[] args, string name)
    {
        var at = Array.IndexOf(args, name);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }
}
