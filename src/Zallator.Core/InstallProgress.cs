namespace Zallator.Core;

/// <summary>Шаг подготовки игры; Weight — его доля в общей полосе.</summary>
public sealed class InstallStep
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public int Weight { get; init; } = 1;
}

public sealed record StepSnapshot(string Id, string Title, StepState State);

/// <summary>
/// То, что рисует страница: шаги с их состоянием, общая доля, заголовок, подробность и доля активного
/// шага (-1 — неизвестна), байты загрузки, пока она идёт.
/// </summary>
public sealed record InstallSnapshot(
    IReadOnlyList<StepSnapshot> Steps,
    double Overall,
    string? Step,
    string? Title,
    string? Detail,
    double Fraction,
    long BytesDone,
    long BytesTotal);

/// <summary>
/// Ход подготовки по шагам. Шаги идут параллельно (сборка и игра), поэтому всё под замком;
/// id, которого в этом запуске нет, пропускается.
/// </summary>
public sealed class InstallProgress
{
    private readonly IReadOnlyList<InstallStep> steps;
    private readonly Action<InstallSnapshot> onProgress;
    private readonly Dictionary<string, StepState> states = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> fractions = new(StringComparer.Ordinal);
    private readonly object gate = new();
    private string? step, title, detail;
    private double fraction = -1;
    private long bytesDone, bytesTotal;
    private long lastEmit;

    public InstallProgress(IReadOnlyList<InstallStep> steps, Action<InstallSnapshot> onProgress)
    {
        this.steps = steps;
        this.onProgress = onProgress;
        foreach (var s in steps) states[s.Id] = StepState.Pending;
    }

    public void Update(string id, string? title, string? detail, double fraction, long bytesDone = 0, long bytesTotal = 0)
    {
        lock (gate)
        {
            if (!states.TryGetValue(id, out var state)) return;
            if (state == StepState.Pending) states[id] = StepState.Active;
            if (state != StepState.Done) fractions[id] = fraction;
            (step, this.title, this.detail, this.fraction) = (id, title, detail, fraction);
            (this.bytesDone, this.bytesTotal) = (bytesDone, bytesTotal);
        }
        Emit(false);
    }

    public void Complete(string id) => SetState(id, StepState.Done);

    /// <summary>Шаг снова в работе: например, сборку пришлось восстановить.</summary>
    public void Reopen(string id) => SetState(id, StepState.Active);

    private void SetState(string id, StepState state)
    {
        lock (gate)
        {
            if (!states.ContainsKey(id)) return;
            states[id] = state;
            fractions[id] = state == StepState.Done ? 1 : 0;
            if (step == id) (bytesDone, bytesTotal) = (0, 0);
        }
        Emit(true);
    }

    /// <summary>Отдать снимок; без force — не чаще раза в 100 мс.</summary>
    public void Emit(bool force)
    {
        InstallSnapshot snapshot;
        lock (gate)
        {
            var now = Environment.TickCount64;
            if (!force && now - lastEmit < 100) return;
            lastEmit = now;
            snapshot = Snapshot();
        }
        onProgress(snapshot);
    }

    public InstallSnapshot Snapshot()
    {
        lock (gate)
        {
            double total = steps.Sum(s => s.Weight), done = 0;
            foreach (var s in steps)
                done += states[s.Id] switch
                {
                    StepState.Done => s.Weight,
                    StepState.Active => s.Weight * Math.Clamp(fractions.GetValueOrDefault(s.Id), 0, 1),
                    _ => 0,
                };
            return new InstallSnapshot(steps.Select(s => new StepSnapshot(s.Id, s.Title, states[s.Id])).ToList(),
                total > 0 ? done / total : 0, step, title, detail, fraction, bytesDone, bytesTotal);
        }
    }
}
