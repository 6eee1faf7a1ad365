using Zallator.Core.Net;

namespace Zallator.Core;

/// <summary>Сообщает о ходе шага в InstallProgress; созданный без него — никуда.</summary>
public sealed class StageReporter
{
    private readonly InstallProgress? progress;

    public StageReporter() { }

    public StageReporter(InstallProgress progress) => this.progress = progress;

    public void Status(string stepId, string title, string? detail, double fraction) =>
        progress?.Update(stepId, title, detail, fraction);

    /// <summary>Пока идёт work, показывает байты и файлы tracker'а.</summary>
    public async Task TrackAsync(string stepId, string title, TransferTracker tracker, Func<Task> work, CancellationToken ct)
    {
        var task = work();
        while (!task.IsCompleted)
        {
            Report();
            await Task.WhenAny(task, Task.Delay(200, CancellationToken.None)).ConfigureAwait(false);
        }
        Report();
        await task.ConfigureAwait(false);

        void Report()
        {
            var fraction = tracker.TotalBytes > 0 ? (double)tracker.BytesDone / tracker.TotalBytes
                : tracker.TotalFiles > 0 ? (double)tracker.FilesDone / tracker.TotalFiles : -1;
            var detail = tracker.TotalFiles > 0 ? $"файлов {tracker.FilesDone} из {tracker.TotalFiles}" : null;
            progress?.Update(stepId, title, detail, Math.Min(fraction, 1), tracker.BytesDone, tracker.TotalBytes);
        }
    }
}
