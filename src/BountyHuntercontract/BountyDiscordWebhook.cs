/*
 * Turns bounty contract events into Discord webhook embeds and posts them from a Unity coroutine
 * on the plugin instance. Each Notify method first checks CanSend, builds localized fields and
 * hands them to EnqueueEmbed. EnqueueEmbed serializes the JSON at once and puts a job on a bounded
 * queue guarded by QueueLock. The first enqueue while no worker is flagged as running starts
 * ProcessQueue, which drains jobs one at a time through SendWithRetry and ends when the queue is
 * empty or shutdown is flagged. Initialize resets the queue state, and Shutdown clears it and
 * stops the stored worker.
 */
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace BountyHuntercontract
{
    /// <summary>
    /// Sends bounty contract notifications to Discord through a Unity coroutine.
    /// UnityWebRequest is the Mono/IL2CPP-safe transport used by this mod: it completes on
    /// the Unity main thread after the request and avoids System.Net async continuations.
    ///
    /// Do not block inside Harmony postfixes with UnityWebRequest.SendWebRequest() +
    /// asyncOp.isDone and do not call it unsafely from a background thread while waiting
    /// indefinitely. Either pattern can type-initialize or enter Unity APIs outside the main
    /// thread and hang deterministically. This implementation queues only a serialized copy
    /// of the already-finalized contract snapshot and uses a single bounded worker.
    /// </summary>
    internal static class BountyDiscordWebhook
    {
        /// <summary>
        /// One pending POST: the target URL and the finished JSON body. Both are built at enqueue
        /// time, so later changes to the contract do not alter what gets sent. EventName appears
        /// only in log lines.
        /// </summary>
        private sealed class WebhookJob
        {
            internal string Url = string.Empty;
            internal string Json = string.Empty;
            internal string EventName = string.Empty;
        }

        /// <summary>
        /// One embed field before serialization; Field has already cleaned and length-capped Name
        /// and Value.
        /// </summary>
        private sealed class WebhookField
        {
            internal string Name = string.Empty;
            internal string Value = string.Empty;
            internal bool Inline;
        }

        /// <summary>
        /// QueueLock guards Queue, _workerRunning and _shutdown, which the notifiers, the worker
        /// coroutine and Shutdown all read and write.
        /// </summary>
        private static readonly object QueueLock = new object();
        private static readonly Queue<WebhookJob> Queue = new Queue<WebhookJob>();
        private static Coroutine _workerCoroutine;
        /// <summary>
        /// _workerRunning is set by the enqueue that decides to start a worker and cleared when
        /// that worker finds the queue empty, so later enqueues only add jobs instead of starting
        /// another worker.
        /// </summary>
        private static bool _workerRunning;
        /// <summary>
        /// _shutdown makes a running worker stop before its next dequeue; EnqueueEmbed clears it
        /// again.
        /// </summary>
        private static bool _shutdown;

        /// <summary>
        /// When 64 jobs are waiting, the next enqueue first drops the oldest one.
        /// </summary>
        private const int MaximumQueuedMessages = 64;
        /// <summary>
        /// Counts the first try. With no server-given delay the waits are 1.5 s after attempt 1 and
        /// 3.0 s after attempt 2, and a failed attempt 3 ends the job.
        /// </summary>
        private const int MaximumAttempts = 3;
        /// <summary>
        /// Per-attempt UnityWebRequest timeout, in seconds.
        /// </summary>
        private const int RequestTimeoutSeconds = 15;

        internal static void Initialize()
        {
            // Empties the queue and resets the worker flags so a new session starts from a clean
            // queue state.
            lock (QueueLock)
            {
                Queue.Clear();
                _workerCoroutine = null;
                _workerRunning = false;
                _shutdown = false;
            }

            BountyDiagnostics.Info("DISCORD", "Webhook transport initialized with UnityWebRequest coroutine mode.");
        }

        /// <summary>
        /// Marks shutdown, drops every queued job and detaches the coroutine handle under the lock,
        /// then stops the coroutine outside it. Even if StopCoroutine is not reached, a running
        /// worker ends on its next loop because _shutdown is set.
        /// </summary>
        internal static void Shutdown()
        {
            Coroutine coroutine;
            lock (QueueLock)
            {
                _shutdown = true;
                Queue.Clear();
                _workerRunning = false;
                coroutine = _workerCoroutine;
                _workerCoroutine = null;
            }

            if (coroutine != null && BountyHuntercontractPlugin.Instance != null)
            {
                // Exceptions from StopCoroutine are ignored, so shutdown finishes either way.
                try
                {
                    BountyHuntercontractPlugin.Instance.StopCoroutine(coroutine);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Adds three fields to the shared creator, target and reward fields: hunters shown as 0
        /// out of MaximumHunters, the duration text with an online-time suffix, and the bond in
        /// coins.
        /// </summary>
        internal static void NotifyPublished(BountyContract contract, string durationText)
        {
            if (!CanSend(BountyHuntercontractPlugin.DiscordNotifyPublished))
            {
                return;
            }

            bool english = IsEnglish();
            var fields = CommonFields(contract, english);
            fields.Add(Field(T(english, "Cazadores", "Hunters"), "0/" + contract.MaximumHunters.ToString(), true));
            fields.Add(Field(T(english, "Duración", "Duration"), Clean(durationText, 256) + T(english, " de conexión del objetivo", " of target online time"), true));
            fields.Add(Field(T(english, "Fianza", "Bond"), contract.BondCoins.ToString() + " Coins", true));

            // Each Notify passes its own decimal embed color and a short event name that appears
            // only in logs.
            EnqueueEmbed(
                T(english, "🗡\uFE0F NUEVO CONTRATO DE ASESINATO", "🗡\uFE0F NEW BOUNTY CONTRACT"),
                T(english, "Se ha publicado un nuevo contrato en el servidor.", "A new bounty contract has been posted on the server."),
                11673389,
                contract,
                fields,
                "published");
        }

        /// <summary>
        /// The outcome decides the title, description and color. HunterVictory is tested first.
        /// Otherwise the evidence text is searched case-insensitively for the two phrases in order,
        /// so evidence holding both phrases gets the all-hunters-eliminated message. Null or blank
        /// evidence, or any other text, gets the generic target-survived message.
        /// </summary>
        internal static void NotifyCompleted(BountyContract contract, string evidence)
        {
            if (!CanSend(BountyHuntercontractPlugin.DiscordNotifyResolved))
            {
                return;
            }

            bool english = IsEnglish();
            string title;
            string description;
            int color;

            if (contract.Outcome == BountyOutcome.HunterVictory)
            {
                title = T(english, "✅ CONTRATO CUMPLIDO", "✅ CONTRACT COMPLETED");
                description = T(
                    english,
                    Clean(contract.WinnerName, 128) + " eliminó al objetivo " + Clean(contract.TargetName, 128) + ".",
                    Clean(contract.WinnerName, 128) + " eliminated the target " + Clean(contract.TargetName, 128) + ".");
                color = 3908957;
            }
            else if (EvidenceContains(evidence, "all hunters eliminated"))
            {
                title = T(english, "🛡\uFE0F EL OBJETIVO DERROTÓ A SUS CAZADORES", "🛡\uFE0F TARGET DEFEATED THE HUNTERS");
                description = T(
                    english,
                    Clean(contract.TargetName, 128) + " eliminó a todos los cazadores disponibles y ganó la recompensa.",
                    Clean(contract.TargetName, 128) + " eliminated every available hunter and won the reward.");
                color = 5793266;
            }
            else if (EvidenceContains(evidence, "duration expired"))
            {
                title = T(english, "⏳ EL OBJETIVO SOBREVIVIÓ AL TIEMPO", "⏳ TARGET SURVIVED THE TIMER");
                description = T(
                    english,
                    Clean(contract.TargetName, 128) + " sobrevivió hasta que se agotó el tiempo activo del contrato.",
                    Clean(contract.TargetName, 128) + " survived until the contract's active timer expired.");
                color = 15844367;
            }
            else
            {
                title = T(english, "🛡\uFE0F EL OBJETIVO SOBREVIVIÓ", "🛡\uFE0F TARGET SURVIVED");
                description = T(
                    english,
                    Clean(contract.TargetName, 128) + " ganó el contrato y podrá cobrar la recompensa.",
                    Clean(contract.TargetName, 128) + " won the contract and may claim the reward.");
                color = 5793266;
            }

            var fields = CommonFields(contract, english);
            // A blank WinnerName cleans to an empty string, which Field turns into '-'.
            fields.Add(Field(T(english, "Ganador", "Winner"), Clean(contract.WinnerName, 256), true));
            // Shown as accepted hunters out of the maximum, for example 2/4.
            fields.Add(Field(T(english, "Cazadores aceptados", "Accepted hunters"), contract.Hunters.Count.ToString() + "/" + contract.MaximumHunters.ToString(), true));
            fields.Add(Field(T(english, "Cazadores eliminados", "Eliminated hunters"), contract.EliminatedHunterCount.ToString(), true));

            EnqueueEmbed(title, description, color, contract, fields, "resolved");
        }

        /// <summary>
        /// Uses the same resolved-event toggle as NotifyCompleted and adds one full-width result
        /// field.
        /// </summary>
        internal static void NotifyExpiredWithoutHunters(BountyContract contract)
        {
            if (!CanSend(BountyHuntercontractPlugin.DiscordNotifyResolved))
            {
                return;
            }

            bool english = IsEnglish();
            var fields = CommonFields(contract, english);
            fields.Add(Field(
                T(english, "Resultado", "Result"),
                T(english, "La recompensa y la fianza regresaron al creador.", "The reward and bond were returned to the creator."),
                false));

            EnqueueEmbed(
                T(english, "⌛ CONTRATO CADUCADO SIN CAZADORES", "⌛ CONTRACT EXPIRED WITHOUT HUNTERS"),
                T(english, "Nadie aceptó el contrato antes de que terminara su tiempo.", "Nobody accepted the contract before its timer ended."),
                9807270,
                contract,
                fields,
                "expired-no-hunters");
        }

        /// <summary>
        /// Builds the creator and target fields by hand instead of calling CommonFields, so the
        /// reward line can carry a returned-to-creator suffix. The bond line says the coins were
        /// split among Hunters.Count hunters when hadAcceptedHunters is true, and returned to the
        /// creator otherwise.
        /// </summary>
        internal static void NotifyCancelled(BountyContract contract, bool hadAcceptedHunters)
        {
            if (!CanSend(BountyHuntercontractPlugin.DiscordNotifyCancelled))
            {
                return;
            }

            bool english = IsEnglish();
            var fields = new List<WebhookField>
            {
                Field(T(english, "Publicado por", "Posted by"), Clean(contract.CreatorName, 256), true),
                Field(T(english, "Objetivo", "Target"), Clean(contract.TargetName, 256), true)
            };
            fields.Add(Field(
                T(english, "Recompensa", "Reward"),
                RewardLine(contract.Reward, english) + T(english, " · devuelta al creador", " · returned to creator"),
                false));
            fields.Add(Field(
                T(english, "Fianza", "Bond"),
                hadAcceptedHunters
                    ? T(english, contract.BondCoins.ToString() + " Coins repartidos entre " + contract.Hunters.Count.ToString() + " cazador(es).", contract.BondCoins.ToString() + " Coins distributed among " + contract.Hunters.Count.ToString() + " hunter(s).")
                    : T(english, contract.BondCoins.ToString() + " Coins devueltos al creador.", contract.BondCoins.ToString() + " Coins returned to the creator."),
                false));

            EnqueueEmbed(
                T(english, "❌ CONTRATO CANCELADO", "❌ CONTRACT CANCELLED"),
                T(english, Clean(contract.CreatorName, 128) + " canceló el contrato contra " + Clean(contract.TargetName, 128) + ".", Clean(contract.CreatorName, 128) + " cancelled the contract against " + Clean(contract.TargetName, 128) + "."),
                15548997,
                contract,
                fields,
                "cancelled");
        }

        /// <summary>
        /// rewardMode is shown as given, cut to 128 characters, in a full-width field.
        /// </summary>
        internal static void NotifyAdminRemoved(BountyContract contract, string rewardMode)
        {
            if (!CanSend(BountyHuntercontractPlugin.DiscordNotifyAdminRemoved))
            {
                return;
            }

            bool english = IsEnglish();
            var fields = CommonFields(contract, english);
            fields.Add(Field(T(english, "Resolución de recompensa", "Reward resolution"), Clean(rewardMode, 128), false));

            EnqueueEmbed(
                T(english, "🛠\uFE0F CONTRATO ELIMINADO POR ADMIN", "🛠\uFE0F CONTRACT REMOVED BY ADMIN"),
                T(english, "Un administrador eliminó este contrato.", "An administrator removed this contract."),
                8359053,
                contract,
                fields,
                "admin-removed");
        }

        /// <summary>
        /// Places creator and target side by side, then the reward on its own row. Callers append
        /// their event-specific fields after these three.
        /// </summary>
        private static List<WebhookField> CommonFields(BountyContract contract, bool english)
        {
            return new List<WebhookField>
            {
                Field(T(english, "Publicado por", "Posted by"), Clean(contract.CreatorName, 256), true),
                Field(T(english, "Objetivo", "Target"), Clean(contract.TargetName, 256), true),
                Field(T(english, "Recompensa", "Reward"), RewardLine(contract.Reward, english), false)
            };
        }

        /// <summary>
        /// Name is capped at 256 characters and value at 1024. A null or whitespace value becomes
        /// '-'.
        /// </summary>
        private static WebhookField Field(string name, string value, bool inline)
        {
            return new WebhookField
            {
                Name = Clean(name, 256),
                Value = string.IsNullOrWhiteSpace(value) ? "-" : Clean(value, 1024),
                Inline = inline
            };
        }

        /// <summary>
        /// Uses DisplayName when it is not blank, else PrefabName. A stack below 1 shows as 1, and
        /// quality appears only above 1. Example: Stack 3, DisplayName Iron and Quality 2 give 'x3
        /// Iron · Quality 2' in English.
        /// </summary>
        private static string RewardLine(BountyRewardItem reward, bool english)
        {
            if (reward == null) return T(english, "Recompensa desconocida", "Unknown reward");

            string name = !string.IsNullOrWhiteSpace(reward.DisplayName) ? reward.DisplayName : reward.PrefabName;
            string result = "x" + Math.Max(1, reward.Stack).ToString() + " " + Clean(name, 384);
            if (reward.Quality > 1)
            {
                result += T(english, " · Calidad ", " · Quality ") + reward.Quality.ToString();
            }

            return result;
        }

        /// <summary>
        /// Re-reads the URL and serializes the embed immediately. Under the lock it trims the
        /// queue, adds the job and claims the worker slot. StartWorker runs after the lock is
        /// released, and Unity runs ProcessQueue up to its first yield inside StartCoroutine, so
        /// the first dequeue happens right there.
        /// </summary>
        private static void EnqueueEmbed(string title, string description, int color, BountyContract contract, List<WebhookField> fields, string eventName)
        {
            if (!TryGetWebhookUrl(out string url)) return;

            string json = BuildJson(title, description, color, contract, fields);

            bool spawnWorker = false;
            lock (QueueLock)
            {
                if (_shutdown)
                {
                    // A new dedicated server session may initialize after the previous
                    // shutdown. The worker also checks _shutdown before every dequeue.
                    _shutdown = false;
                }

                // Drops oldest first. For example, with 64 waiting, one job is discarded and
                // logged before the new one is added.
                while (Queue.Count >= MaximumQueuedMessages)
                {
                    var discarded = Queue.Dequeue();
                    BountyDiagnostics.Warning("DISCORD", "Webhook queue was full; discarded oldest event=" + discarded.EventName + ".");
                }

                Queue.Enqueue(new WebhookJob { Url = url, Json = json, EventName = eventName });
                // Only the caller that flips _workerRunning starts a worker; other callers leave
                // their job for the running worker.
                if (!_workerRunning)
                {
                    _workerRunning = true;
                    spawnWorker = true;
                }
            }

            if (spawnWorker) StartWorker();
        }

        /// <summary>
        /// When there is no plugin instance or StartCoroutine throws, the running flag is cleared
        /// but queued jobs stay in Queue, and the next enqueue tries again to start a worker.
        /// </summary>
        private static void StartWorker()
        {
            BountyHuntercontractPlugin plugin = BountyHuntercontractPlugin.Instance;
            if (plugin == null)
            {
                lock (QueueLock) _workerRunning = false;
                BountyDiagnostics.Warning("DISCORD", "Could not start webhook coroutine because the plugin instance is unavailable.");
                return;
            }

            try
            {
                _workerCoroutine = plugin.StartCoroutine(ProcessQueue());
            }
            catch (Exception ex)
            {
                lock (QueueLock)
                {
                    _workerCoroutine = null;
                    _workerRunning = false;
                }

                BountyDiagnostics.Warning("DISCORD", "Could not start webhook coroutine: " + Clean(ex.Message, 300) + ".");
            }
        }

        /// <summary>
        /// Takes one job per loop under the lock and sends it to the end before taking the next, so
        /// jobs go out one by one in queue order. The empty-or-shutdown check and the clearing of
        /// _workerRunning happen in the same locked step. Any job enqueued after that step sees the
        /// flag cleared and starts a fresh worker.
        /// </summary>
        private static IEnumerator ProcessQueue()
        {
            while (true)
            {
                WebhookJob job = null;
                bool stop;

                lock (QueueLock)
                {
                    stop = _shutdown || Queue.Count == 0;
                    if (stop)
                    {
                        _workerRunning = false;
                        _workerCoroutine = null;
                    }
                    else
                    {
                        job = Queue.Dequeue();
                    }
                }

                if (stop || job == null) yield break;
                // Yielding the nested enumerator makes Unity run SendWithRetry, including its
                // retry waits, before this loop continues.
                yield return SendWithRetry(job);
                job = null; // do not retain http body objects between jobs
            }
        }

        /// <summary>
        /// Builds a fresh UnityWebRequest for each attempt, because a request is sent only once.
        /// Success needs both a Success result and a 2xx status. Otherwise the error text, response
        /// body and retry delay are read before the request is disposed.
        /// </summary>
        private static IEnumerator SendWithRetry(WebhookJob job)
        {
            for (int attempt = 1; attempt <= MaximumAttempts; attempt++)
            {
                long statusCode = 0;
                string error = string.Empty;
                string responseBody = string.Empty;
                float retryDelaySeconds = 1.5f * attempt;
                bool retryable;

                using (var request = new UnityWebRequest(job.Url, UnityWebRequest.kHttpVerbPOST))
                {
                    byte[] body = Encoding.UTF8.GetBytes(job.Json);
                    request.uploadHandler = new UploadHandlerRaw(body);
                    request.downloadHandler = new DownloadHandlerBuffer();
                    request.SetRequestHeader("Content-Type", "application/json");
                    request.SetRequestHeader("Accept", "application/json");
                    request.timeout = RequestTimeoutSeconds;

                    // Yielding the async operation resumes the coroutine on the main thread once
                    // the request completes or times out.
                    yield return request.SendWebRequest();

                    statusCode = request.responseCode;
                    bool success = request.result == UnityWebRequest.Result.Success &&
                                   statusCode >= 200 && statusCode < 300;

                    if (success)
                    {
                        BountyDiagnostics.Info("DISCORD", "Webhook event sent event=" + job.EventName + " status=" + statusCode.ToString() + " attempt=" + attempt.ToString() + ".");
                        yield break;
                    }

                    // When Unity reports no error text, the name of the result value is logged
                    // instead.
                    error = string.IsNullOrWhiteSpace(request.error) ? request.result.ToString() : request.error;
                    responseBody = request.downloadHandler?.text ?? string.Empty;
                    retryDelaySeconds = ResolveRetryDelaySeconds(request, attempt);

                    // DNS/connection and transport failures are transient. HTTP 408/429
                    // and 5xx are retryable. Other 4xx responses are malformed config or
                    // a rejected webhook, so retrying only adds noise.
                    retryable = request.result == UnityWebRequest.Result.ConnectionError ||
                                statusCode == 0 || statusCode == 408 || statusCode == 429 || statusCode >= 500;
                } // disposed before any wait; no native request remains in flight

                // A non-retryable failure, or a failed third attempt, logs once with status, error
                // and up to 500 characters of response body, then drops the job.
                if (!retryable || attempt >= MaximumAttempts)
                {
                    BountyDiagnostics.Warning("DISCORD", "Webhook event failed event=" + job.EventName + " status=" + statusCode.ToString() + " attempt=" + attempt.ToString() + "/" + MaximumAttempts.ToString() + " error='" + Clean(error, 300) + "'" + (string.IsNullOrWhiteSpace(responseBody) ? string.Empty : " response='" + Clean(responseBody, 500) + "'") + ".");
                    yield break;
                }

                BountyDiagnostics.Warning("DISCORD", "Webhook event retry event=" + job.EventName + " status=" + statusCode.ToString() + " attempt=" + attempt.ToString() + "/" + MaximumAttempts.ToString() + " wait=" + retryDelaySeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s error='" + Clean(error, 200) + "'.");
                // Realtime wait, so the delay runs in wall-clock seconds whatever Time.timeScale
                // is.
                yield return new WaitForSecondsRealtime(retryDelaySeconds);
            }
        }

        /// <summary>
        /// Tries sources in order: a numeric Retry-After header, then retry_after in the body, then
        /// 1.5 s times the attempt number. Values above 1000 are read as milliseconds, and server
        /// values are clamped to 0.5–30 s. Example: header '2500' gives 2.5 s and header '0.2'
        /// gives 0.5 s. A non-numeric header fails to parse and moves on to the body.
        /// </summary>
        private static float ResolveRetryDelaySeconds(UnityWebRequest request, int attempt)
        {
            string retryAfter = request.GetResponseHeader("Retry-After") ?? string.Empty;
            if (double.TryParse(retryAfter, NumberStyles.Float, CultureInfo.InvariantCulture, out double retrySeconds) && retrySeconds > 0)
            {
                // Retry-After is usually seconds. Some APIs expose milliseconds.
                double seconds = retrySeconds > 1000.0 ? retrySeconds / 1000.0 : retrySeconds;
                return Mathf.Clamp((float)seconds, 0.5f, 30f);
            }

            // Discord also returns retry_after in a JSON body for rate-limit responses.
            string body = request.downloadHandler?.text ?? string.Empty;
            int retryIndex = body.IndexOf("\"retry_after\":", StringComparison.OrdinalIgnoreCase);
            if (retryIndex >= 0)
            {
                int start = retryIndex + "\"retry_after\":".Length;
                int end = start;
                // Reads only digits, dots and commas right after the colon, so a body holding
                // retry_after":1.25} yields 1.25. Any other character there, a space included,
                // ends the run at once, and the empty text fails to parse and falls through to the
                // default.
                while (end < body.Length && (char.IsDigit(body[end]) || body[end] == '.' || body[end] == ','))
                {
                    end++;
                }

                // Commas become dots before the invariant-culture parse, so '1,5' reads as 1.5.
                string raw = body.Substring(start, end - start).Replace(',', '.');
                if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) && seconds > 0)
                {
                    double delay = seconds > 1000.0 ? seconds / 1000.0 : seconds;
                    return Mathf.Clamp((float)delay, 0.5f, 30f);
                }
            }

            // Attempt 1 gives 1.5 s and attempt 2 gives 3.0 s; the 10 s clamp only matters from
            // attempt 7 on.
            return Mathf.Clamp(1.5f * attempt, 0.5f, 10f);
        }

        /// <summary>
        /// True only on a server, with the master webhook toggle On, the event's own toggle On, and
        /// a URL that passes TryGetWebhookUrl. A missing config entry counts as off.
        /// </summary>
        private static bool CanSend(ConfigEntry<BountyHuntercontractPlugin.Toggle> eventToggle)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return false;
            if (BountyHuntercontractPlugin.DiscordWebhookEnabled == null || BountyHuntercontractPlugin.DiscordWebhookEnabled.Value != BountyHuntercontractPlugin.Toggle.On) return false;
            if (eventToggle == null || eventToggle.Value != BountyHuntercontractPlugin.Toggle.On) return false;
            return TryGetWebhookUrl(out _);
        }

        /// <summary>
        /// Trims whitespace and then surrounding double quotes, so a value pasted inside quotes
        /// still works. It requires an absolute https URI whose path contains /api/webhooks/ in any
        /// case. Otherwise it logs a warning and returns an empty URL, so an invalid URL logs once
        /// per notification attempt.
        /// </summary>
        private static bool TryGetWebhookUrl(out string url)
        {
            url = (BountyHuntercontractPlugin.DiscordWebhookUrl?.Value ?? string.Empty).Trim().Trim('"');
            if (string.IsNullOrWhiteSpace(url)) return false;

            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                uri.AbsolutePath.IndexOf("/api/webhooks/", StringComparison.OrdinalIgnoreCase) < 0)
            {
                BountyDiagnostics.Warning("DISCORD", "Webhook URL is invalid. Expected an HTTPS Discord /api/webhooks/ URL.");
                url = string.Empty;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing language entry defaults to Spanish. English is chosen when the value starts
        /// with 'en' or contains 'english' or 'ingl' in any case, so 'en-US' and 'Inglés' select
        /// English and 'Español' does not.
        /// </summary>
        private static bool IsEnglish()
        {
            string value = BountyHuntercontractPlugin.DiscordWebhookLanguage?.Value ?? "Spanish";
            return value.StartsWith("en", StringComparison.OrdinalIgnoreCase) ||
                   value.IndexOf("english", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("ingl", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Writes the webhook payload by hand: the username capped at 80 characters, and an avatar
        /// only when it parses as an absolute http or https URI. An empty allowed_mentions parse
        /// list keeps names in the text from becoming pings. One embed follows, with title,
        /// description, color, fields, footer and timestamp. Every string passes through Json for
        /// escaping.
        /// </summary>
        private static string BuildJson(string title, string description, int color, BountyContract contract, List<WebhookField> fields)
        {
            string username = Clean(BountyHuntercontractPlugin.DiscordWebhookUsername?.Value ?? "Bounty Hunter", 80);
            string avatar = (BountyHuntercontractPlugin.DiscordWebhookAvatarUrl?.Value ?? string.Empty).Trim();
            if (!Uri.TryCreate(avatar, UriKind.Absolute, out Uri avatarUri) ||
                (avatarUri.Scheme != Uri.UriSchemeHttps && avatarUri.Scheme != Uri.UriSchemeHttp))
            {
                avatar = string.Empty;
            }

            var sb = new StringBuilder(2048);
            sb.Append('{');
            sb.Append("\"username\":\"").Append(Json(username)).Append("\",");
            if (!string.IsNullOrWhiteSpace(avatar))
            {
                sb.Append("\"avatar_url\":\"").Append(Json(avatar)).Append("\",");
            }

            sb.Append("\"allowed_mentions\":{\"parse\":[]},");
            sb.Append("\"embeds\":[{");
            sb.Append("\"title\":\"").Append(Json(Clean(title, 256))).Append("\",");
            sb.Append("\"description\":\"").Append(Json(Clean(description, 4096))).Append("\",");
            sb.Append("\"color\":").Append(color).Append(',');
            sb.Append("\"fields\":[");

            // At most 25 fields are written, and any beyond that are dropped.
            int count = Math.Min(fields.Count, 25);
            for (int i = 0; i < count; i++)
            {
                if (i > 0) sb.Append(',');
                var field = fields[i];
                sb.Append('{')
                    .Append("\"name\":\"").Append(Json(field.Name)).Append("\",")
                    .Append("\"value\":\"").Append(Json(field.Value)).Append("\",")
                    .Append("\"inline\":").Append(field.Inline ? "true" : "false")
                    .Append('}');
            }

            sb.Append("],");
            // The footer shows the first eight characters of the contract id in upper case; an id
            // of abcdef123 gives 'BHC · ABCDEF12'.
            sb.Append("\"footer\":{\"text\":\"").Append(Json("BHC · " + ShortId(contract.ContractId))).Append("\"},");
            // Finished time is preferred over creation time. Zero, negative or too-large ticks
            // fall back to the current UTC time, written as ISO 8601 with milliseconds and a Z
            // suffix.
            long timestampTicks = contract.FinishedUtcTicks > 0 ? contract.FinishedUtcTicks : contract.CreatedUtcTicks;
            DateTime timestamp = timestampTicks <= DateTime.MinValue.Ticks || timestampTicks >= DateTime.MaxValue.Ticks
                ? DateTime.UtcNow
                : new DateTime(timestampTicks, DateTimeKind.Utc);
            sb.Append("\"timestamp\":\"").Append(Json(timestamp.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))).Append("\"");
            sb.Append("}]}");

            return sb.ToString();
        }

        private static string Json(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;

            var sb = new StringBuilder(value.Length + 16);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }

                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Drops carriage returns and control characters other than newline and tab, stops once
        /// maximum characters are kept, then trims. The trim comes after the cut, so the result can
        /// be shorter than maximum. Example: '  Bob\r\n' gives 'Bob'. Null or whitespace input
        /// gives an empty string.
        /// </summary>
        private static string Clean(string value, int maximum)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;

            var sb = new StringBuilder(Math.Min(value.Length, maximum));
            foreach (char c in value)
            {
                if (c == '\r') continue;
                if (c < 32 && c != '\n' && c != '\t') continue;
                sb.Append(c);
                if (sb.Length >= maximum) break;
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// A blank id shows as UNKNOWN, and an id of eight characters or fewer is only upper-cased.
        /// </summary>
        private static string ShortId(string contractId)
        {
            if (string.IsNullOrWhiteSpace(contractId)) return "UNKNOWN";
            return contractId.Length <= 8 ? contractId.ToUpperInvariant() : contractId.Substring(0, 8).ToUpperInvariant();
        }

        /// <summary>
        /// Case-insensitive substring test; null or blank evidence never matches.
        /// </summary>
        private static bool EvidenceContains(string evidence, string value)
        {
            return !string.IsNullOrWhiteSpace(evidence) && evidence.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The caller builds both strings before this choice, so each Notify formats both language
        /// variants.
        /// </summary>
        private static string T(bool english, string spanish, string englishText)
        {
            return english ? englishText : spanish;
        }
    }
}
