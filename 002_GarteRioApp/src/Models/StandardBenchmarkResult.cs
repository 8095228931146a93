namespace GarteRio.App.Models
{
    /// <summary>
    /// Результат бенчмарка. Длинная проверка
    /// </summary>
    public sealed class StandardBenchmarkResult
    {
        /// <summary>
        /// Данные. Успешные ответы пользовательских целей
        /// </summary>
        public int HttpOk { set; get; }

        /// <summary>
        /// Данные. Ошибки пользовательских целей
        /// </summary>
        public int HttpError { set; get; }

        /// <summary>
        /// Данные. Неподдержанные пользовательские цели
        /// </summary>
        public int HttpUnsup { set; get; }
        /// <summary>
        /// Ping counters. PingOk is also used as TieBreakerPing, which separates results that have
        /// an equal Score.
        /// </summary>
        public int PingOk { set; get; }
        public int PingFail { set; get; }
        /// <summary>
        /// Critical counters, stored independently of CriticalTargetsPassed.
        /// </summary>
        public int CriticalOk { set; get; }
        public int CriticalFail { set; get; }
        /// <summary>
        /// If this is zero, AllCriticalPassed is false even when nothing failed. For example, 0 of
        /// 0 does not count as passing, but 3 of 3 does.
        /// </summary>
        public int CriticalTargetsTotal { set; get; }


        /// <summary>
        /// Данные. Количество пройденных критических целей
        /// </summary>
        public int CriticalTargetsPassed { set; get; }


        /// <summary>
        /// Данные. Прошли ли все критические цели
        /// </summary>
        public bool AllCriticalPassed => CriticalTargetsTotal > 0 && CriticalTargetsPassed == CriticalTargetsTotal;
        /// <summary>
        /// Totals for user targets. Score uses HttpOk, not these values.
        /// </summary>
        public int UserTargetsTotal { set; get; }
        public int UserTargetsPassed { set; get; }


        /// <summary>
        /// Данные. Оценка - число успешных HTTP-ответов
        /// </summary>
        public int Score => HttpOk;


        /// <summary>
        /// Данные. Дополнительный критерий при равной оценке - число успешных пингов
        /// </summary>
        public int TieBreakerPing => PingOk;
    }
}
