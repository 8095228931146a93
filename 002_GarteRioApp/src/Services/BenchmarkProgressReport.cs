namespace GarteRio.App.Services;

/// <summary>
/// Шаг подбора конфига: номер текущего варианта, их общее число и строка статуса.
/// Любое поле может отсутствовать: счётчики без сообщения и сообщение без счётчиков.
/// </summary>
public sealed class BenchmarkProgressReport
{
    public int? Current { get; init; }

    public int? Total { get; init; }

    public string? Message { get; init; }
}
