// Stand-in for the host's utility extensions: Unix time, sync waits on tasks, string and enumerable helpers, retries, session ids.
namespace Torritix.DordeTor.Client.Utilities
{
    /// <summary>Unix time (seconds) both ways and blocking waits on tasks.</summary>
    public static class Extension
    {
        public static long ToUnixTimeStamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>Unix seconds to local time.</summary>
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixTimeStamp)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
        }

        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true)
        {
            return task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
        }

        public static void GetAsyncResult(this Task task, bool continueOnCapturedContext = true)
        {
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();
        }
    }

    /// <summary>String and enumerable helpers.</summary>
    public static class ExtensionUtility
    {
        public static bool GetBoolValueFromString(this string value, bool defaultValue = false)
        {
            return bool.TryParse(value?.Trim(), out bool result) ? result : defaultValue;
        }

        /// <summary>The number in the string, or 0.</summary>
        public static int GetIntFromString(this string value)
        {
            return int.TryParse(value?.Trim(), out int result) ? result : 0;
        }

        /// <summary>The number in the string, or 0.</summary>
        public static int ConvertToInt(this string value)
        {
            return value.GetIntFromString();
        }

        public static bool EqualsIgnoreCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EqualsAnyIgnoreCase(this string value, params string[] others)
        {
            return others != null && others.Any(o => value.EqualsIgnoreCase(o));
        }

        public static bool EqualsAny<T>(this T value, params T[] values)
        {
            return values != null && values.Contains(value);
        }

        public static bool None<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return !source.Any(predicate);
        }
    }

    /// <summary>Runs an action again while its retry condition holds.</summary>
    public static class RetryPolicyManager
    {
        public static async Task<T> ExecuteAsync<T>(Func<T> action, Action<RetryOptions<T>> configure)
        {
            var options = new RetryOptions<T>();
            configure?.Invoke(options);
            for (int attempt = 1; ; attempt++)
            {
                T result = action();
                if (attempt >= options.Attempts || options.Condition == null || !options.Condition(result, attempt))
                {
                    return result;
                }
                await Task.Delay(options.IntervalMilliseconds).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Retry settings: condition (result, attempt) → retry, interval in ms, total attempts.</summary>
    public class RetryOptions<T>
    {
        public Func<T, int, bool> Condition { get; private set; }
        public int IntervalMilliseconds { get; private set; }
        public int Attempts { get; private set; } = 1;

        public RetryOptions<T> RetryWhen(Func<T, int, bool> condition)
        {
            Condition = condition;
            return this;
        }

        public RetryOptions<T> SetRetryInterval(int milliseconds)
        {
            IntervalMilliseconds = milliseconds;
            return this;
        }

        public RetryOptions<T> RetryAttempts(int attempts)
        {
            Attempts = attempts;
            return this;
        }
    }

    /// <summary>Session ids for host flows.</summary>
    public static class CreateGuid
    {
        public enum SessionIdKey
        {
            OtherDriverProcessing,
            ProactiveSessionId
        }

        public static Guid GenerateSessionId(SessionIdKey key)
        {
            return Guid.NewGuid();
        }
    }
}
