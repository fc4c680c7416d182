/*
 * Records one synchronisation run: start and finish times stored in UTC, an operation name, a
 * status string, counters of items read, processed, matched, updated, queued and failed, and a
 * free-text message. Everything shown to users is derived on each read. The local-time views
 * convert the UTC fields, and NotUpdatedCount is processed minus updated minus pending, never
 * below zero (100, 70 and 20 give 10; 100, 90 and 20 give 0). DisplayStatus maps known status
 * constants, then known prefixes, and otherwise echoes the raw text. DisplayMessage condenses the
 * message through Summarize.
 */
namespace Alritix.Lite.Core.Models
{
    public sealed class SyncLog
    {
        private long id;
        private DateTime startedAtUtc;
        private DateTime? finishedAtUtc;
        private string operation = string.Empty;
        /// <summary>
        /// A new log starts as queued until its status is assigned.
        /// </summary>
        private string status = Enums.SyncStatus.Queued;
        private int readCount;
        private int processedCount;
        private int matchedCount;
        private int updatedCount;
        private int pendingCount;
        private int errorCount;
        private string message = string.Empty;

        public long Id
        {
            get => id;
            set => id = value;
        }

        public DateTime StartedAtUtc
        {
            get => startedAtUtc;
            set => startedAtUtc = value;
        }

        public DateTime? FinishedAtUtc
        {
            get => finishedAtUtc;
            set => finishedAtUtc = value;
        }

        /// <summary>
        /// SpecifyKind relabels the stored value as UTC whatever its Kind, so ToLocalTime always
        /// shifts it; a value already marked Local would otherwise come back unchanged.
        /// </summary>
        public DateTime StartedAtLocal => DateTime.SpecifyKind(StartedAtUtc, DateTimeKind.Utc).ToLocalTime();

        /// <summary>
        /// An unfinished run keeps a null local finish time instead of a converted default date.
        /// </summary>
        public DateTime? FinishedAtLocal => FinishedAtUtc is null
            ? null
            : DateTime.SpecifyKind(FinishedAtUtc.Value, DateTimeKind.Utc).ToLocalTime();

        public string Operation
        {
            get => operation;
            set => operation = value;
        }

        public string Status
        {
            get => status;
            set => status = value;
        }

        public int ReadCount
        {
            get => readCount;
            set => readCount = value;
        }

        public int ProcessedCount
        {
            get => processedCount;
            set => processedCount = value;
        }

        public int MatchedCount
        {
            get => matchedCount;
            set => matchedCount = value;
        }

        public int UpdatedCount
        {
            get => updatedCount;
            set => updatedCount = value;
        }

        /// <summary>
        /// Количество товаров, для которых синхронизация уже поставлена в локальную очередь.
        /// </summary>
        public int PendingCount
        {
            get => pendingCount;
            set => pendingCount = value;
        }

        public int ErrorCount
        {
            get => errorCount;
            set => errorCount = value;
        }

        public string Message
        {
            get => message;
            set => message = value;
        }

        /// <summary>
        /// Вспомогательный показатель для интерфейса: товары, которые были разобраны,
        /// но не попали в обновление и не были поставлены в локальную очередь.
        /// </summary>
        public int NotUpdatedCount => Math.Max(0, ProcessedCount - UpdatedCount - PendingCount);

        /// <summary>
        /// Сокращённое человекочитаемое описание статуса операции для таблиц и карточек.
        /// </summary>
        public string DisplayStatus => Status switch
        {
            Enums.SyncStatus.Queued => "В очереди",
            Enums.SyncStatus.Success => "Готово",
            Enums.SyncStatus.Running => "Выполняется",
            Enums.SyncStatus.Cancelled => "Отменено",
            Enums.SyncStatus.HasErrors => "С ошибками",
            Enums.SyncStatus.Error => "Ошибка",
            _ when Status.StartsWith(Enums.SyncStatus.Error, StringComparison.OrdinalIgnoreCase) => "Ошибка",
            _ when Status.StartsWith(Enums.SyncStatus.Running, StringComparison.OrdinalIgnoreCase) => "Выполняется",
            _ when Status.StartsWith(Enums.SyncStatus.Success, StringComparison.OrdinalIgnoreCase) => "Готово",
            _ => string.IsNullOrWhiteSpace(Status) ? "—" : Status
        };

        /// <summary>
        /// Сжатое описание результата, чтобы не перегружать таблицы и карточки.
        /// </summary>
        public string DisplayMessage => Summarize(Message, 1);

        /// <summary>
        /// Keeps maxLines + 1 lines before adding a count of the rest. With maxLines 1, as
        /// DisplayMessage uses, a two-line message is shown whole, and a five-line one shows its
        /// first two lines plus "... и ещё 3 сообщений".
        /// </summary>
        private static string Summarize(string? value, int maxLines)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            // CRLF and lone CR are both turned into LF so one Split handles every line-ending
            // style. Combining TrimEntries with RemoveEmptyEntries also drops lines that hold only
            // whitespace.
            var lines = value
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (lines.Length <= maxLines + 1)
                return string.Join(Environment.NewLine, lines);

            var visibleLines = lines.Take(maxLines + 1).ToList();

            // visibleLines.Count is still maxLines + 1 at this point, so the suffix counts exactly
            // the lines that were left out.
            visibleLines.Add($"... и ещё {lines.Length - visibleLines.Count} сообщений");
            return string.Join(Environment.NewLine, visibleLines);
        }
    }
}
