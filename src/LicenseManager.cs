/*
 * Decides whether the plugin is licensed. IsLicenseValid first asks the license server through
 * LicenseApiClient and waits at most 20 seconds. It accepts the server's answer only when that
 * answer is a definite valid or invalid outcome; network failures, timeouts and server errors fall
 * through to a local check. The local check reads license.json from the plugin folder, or an
 * embedded license when the file is missing or unreadable, recomputes a SHA-256 signature over the
 * expiration date and SecretKey, and then compares the date with the current local time. The file
 * path is fixed once in the static constructor, and CreateLicense writes files with the same
 * signing rule that VerifySignature checks.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Resto.Front.Api;
using System.Security.Cryptography;
using System.Text;

namespace StopList
{
    /// <summary>
    /// Менеджер лицензий для StopList плагина
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>
        /// Name of the license file, joined with the plugin directory in the static constructor.
        /// </summary>
        private const string LicenseFileName = "license.json";
        /// <summary>
        /// Appended to the yyyy-MM-dd expiration date before hashing, both when signing in
        /// CreateLicense and when checking in VerifySignature. Changing it makes every existing
        /// license file and the embedded signature fail the check.
        /// </summary>
        private const string SecretKey = "LICENSE_SECRET_PLACEHOLDER";
        /// <summary>
        /// Full path of license.json, set once in the static constructor and never reassigned.
        /// </summary>
        private static readonly string LicenseFilePath;
        /// <summary>
        /// Stays null when its construction fails in the static constructor; CheckLicenseViaApi
        /// then skips the server check.
        /// </summary>
        private static LicenseApiClient _apiClient;

        /// <summary>
        /// Получить папку плагина динамически
        /// </summary>
        private static string GetPluginDirectory()
        {
            // Candidates are tried in order: the executing assembly's Location, then its CodeBase,
            // then a folder named after the assembly under the standard Front.Net Plugins path,
            // and finally a fixed StopList folder. Each of the first three is returned only if the
            // directory exists. Log calls sit in empty catches so that a failing logger cannot
            // abort the lookup.
            try
            {
                // Пробуем получить путь к папке плагина из Assembly
                var assembly = Assembly.GetExecutingAssembly();
                var assemblyLocation = assembly.Location;
                
                if (!string.IsNullOrEmpty(assemblyLocation))
                {
                    var directory = Path.GetDirectoryName(assemblyLocation);
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                    {
                        try { PluginContext.Log.Info($"Plugin directory found via Location: {directory}"); } catch { }
                        return directory;
                    }
                }
                
                // Альтернативный способ - через CodeBase (для случаев, когда Location может быть пустым)
                var codeBase = assembly.CodeBase;
                if (!string.IsNullOrEmpty(codeBase))
                {
                    // CodeBase is a file URI, so it is turned into a local path before the
                    // directory name is taken.
                    var uri = new Uri(codeBase);
                    var path = Path.GetDirectoryName(uri.LocalPath);
                    if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    {
                        try { PluginContext.Log.Info($"Plugin directory found via CodeBase: {path}"); } catch { }
                        return path;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the first two methods only logs a warning, and the lookup
                // continues with the fallbacks below.
                try { PluginContext.Log.Warn($"Error getting plugin directory: {ex.Message}"); } catch { }
            }
            
            // Fallback 1: пробуем через стандартный путь плагинов iiko и поиск по имени сборки
            try
            {
                var standardPluginsPath = @"C:\Program Files\iiko\iikoRMS\Front.Net\Plugins";
                if (Directory.Exists(standardPluginsPath))
                {
                    // Ищем папку плагина по имени сборки
                    var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                    // GetName().Name carries no file extension, so the folder must be named
                    // exactly like the assembly.
                    var pluginDir = Path.Combine(standardPluginsPath, assemblyName);
                    
                    if (Directory.Exists(pluginDir))
                    {
                        try { PluginContext.Log.Info($"Plugin directory found by assembly name: {pluginDir}"); } catch { }
                        return pluginDir;
                    }
                }
            }
            catch
            {
            }
            
            // Fallback 2: стандартный путь (если ничего не нашли)
            return @"C:\Program Files\iiko\iikoRMS\Front.Net\Plugins\StopList";
        }

        /// <summary>
        /// Runs once, before the first use of any member. GetPluginDirectory always returns a path
        /// because of its final fallback. A failing LicenseApiClient constructor is only logged and
        /// leaves the client null.
        /// </summary>
        static LicenseManager()
        {
            LicenseFilePath = Path.Combine(GetPluginDirectory(), LicenseFileName);

            try
            {
                _apiClient = new LicenseApiClient();
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Failed to initialize API client: {ex.Message}");
            }
        }

        /// <returns>(apiHandled, isValid, message) — apiHandled=false → fallback to local file</returns>
        private static (bool apiHandled, bool isValid, string message) CheckLicenseViaApi()
        {
            try
            {
                // Если клиент не инициализирован, пропускаем API проверку
                if (_apiClient == null)
                {
                    PluginContext.Log.Info("API client is null, skipping API license check");
                    return (false, false, "");
                }

                PluginContext.Log.Info($"Attempting to check license via API using organization UID (IikoUid)...");
                // The calling thread blocks here for up to 20 seconds; a task still running after
                // that is not waited on any further, and the local license decides.
                var task = _apiClient.CheckLicenseDetailedAsync();
                task.Wait(TimeSpan.FromSeconds(20));
                
                if (task.IsCompleted && !task.IsFaulted && !task.IsCanceled)
                {
                    var result = task.Result;
                    PluginContext.Log.Info($"API license check completed: {result.Message}");
                    // Network/Timeout/ServerError → API unreachable, fall back to local file
                    if (result.Outcome == LicenseCheckOutcome.Valid || result.Outcome == LicenseCheckOutcome.Invalid)
                    {
                        // Only a definite server answer counts as handled. apiHandled=true makes
                        // IsLicenseValid return this result without looking at the local file.
                        return (true, result.IsValid, result.Message);
                    }
                    PluginContext.Log.Warn($"License server unavailable ({result.Message}), falling back to local license.");
                    return (false, false, "");
                }
                
                // Если задача завершилась с ошибкой
                if (task.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException so the log shows the
                    // innermost error message.
                    var error = task.Exception?.GetBaseException()?.Message ?? "Unknown error";
                    PluginContext.Log.Warn($"API license check failed: {error}");
                    // Логируем полную информацию об ошибке для диагностики
                    if (task.Exception != null)
                    {
                        PluginContext.Log.Error($"API license check exception details: {task.Exception}", task.Exception);
                    }
                    return (false, false, "");
                }
                
                // Если задача не завершилась за таймаут
                PluginContext.Log.Warn($"API license check timeout after 20 seconds");
                return (false, false, "");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error checking license via API: {ex.Message}", ex);
            }
            
            // An exception is treated like an unreachable server: control ends here and the caller
            // falls back to the local license.
            return (false, false, "");
        }
        
        /// <summary>
        /// Встроенная лицензия (fallback если файл не найден или повреждён)
        /// </summary>
        public static LicenseInfo GetEmbeddedLicense()
        {
            // The embedded license passes VerifySignature only while its fixed Signature equals
            // the hash computed from FallbackLicenseExpiration and SecretKey. Changing that
            // expiration therefore also needs a new signature.
            return new LicenseInfo
            {
                ExpirationDate = EmbeddedPluginConfig.FallbackLicenseExpiration,
                Signature      = "7bedf2a8f2e5fe61bf857608c7b16e59f5d8079e641873148c6f8c8e3cb531b0"
            };
        }

        /// <summary>
        /// Получить лицензию: сначала из файла, при ошибке — встроенная
        /// </summary>
        /// <param name="fromFile">true, если лицензия взята из файла; false — использована встроенная</param>
        public static bool TryResolveLicense(out LicenseInfo license, out bool fromFile)
        {
            // A file that exists and deserializes to a non-null object gives fromFile=true. A
            // missing file, a file holding only JSON null, or a read or parse exception falls back
            // to the embedded license with fromFile=false. A file with missing fields still counts
            // as read from file; the signature check rejects it later.
            license = null;
            fromFile = false;

            try
            {
                if (File.Exists(LicenseFilePath))
                {
                    var json = File.ReadAllText(LicenseFilePath);
                    license = JsonConvert.DeserializeObject<LicenseInfo>(json);
                    if (license != null)
                    {
                        fromFile = true;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Warn($"Could not read license file, using embedded license: {ex.Message}");
            }

            // GetEmbeddedLicense always builds a new object, so the method returns true whenever
            // it reaches this point.
            license = GetEmbeddedLicense();
            return license != null;
        }

        /// <summary>
        /// Проверить, есть ли действующая лицензия
        /// </summary>
        public static bool IsLicenseValid(out string message)
        {
            message = "";
            
            // Сначала проверяем через API по IikoUid (HID)
            var apiResult = CheckLicenseViaApi();
            // When the server's answer is definite it overrides the local file in both directions:
            // a server rejection wins even over a valid local file.
            if (apiResult.apiHandled)
            {
                message = apiResult.message;
                return apiResult.isValid;
            }

            // Если API не вернул результат, проверяем через файл
            try
            {
                if (!TryResolveLicense(out var license, out var licenseFromFile))
                {
                    message = "Не удалось получить данные лицензии.";
                    return false;
                }

                if (!licenseFromFile)
                {
                    PluginContext.Log.Info("Using embedded license configuration.");
                }

                // Verify signature
                if (!VerifySignature(license))
                {
                    // Signature is checked before expiration, so an edited date produces this
                    // message rather than an expiry message.
                    message = "Неверная подпись лицензии";
                    return false;
                }
                
                // Check expiration
                if (license.ExpirationDate < DateTime.Now)
                {
                    // The comparison uses local time and the full DateTime. If ExpirationDate
                    // holds a bare date (midnight), the license counts as expired for that whole
                    // day, because every moment after midnight is later, and this message prints
                    // that same day.
                    message = $"Лицензия истекла {license.ExpirationDate:dd.MM.yyyy}";
                    return false;
                }
                
                message = $"Лицензия действительна до {license.ExpirationDate:dd.MM.yyyy}";
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions in the local check are reported as an invalid license with the error
                // text and are never rethrown.
                message = $"Ошибка при проверке лицензии: {ex.Message}";
                PluginContext.Log.Error($"Error checking license: {ex.Message}", ex);
                return false;
            }
        }
        
        private static bool VerifySignature(LicenseInfo license)
        {
            // Any exception, for example from a null license, yields false.
            try
            {
                // Only the date part of ExpirationDate is signed. The time of day does not change
                // the hash, but it still matters in the expiration comparison in IsLicenseValid.
                var data = $"{license.ExpirationDate:yyyy-MM-dd}{SecretKey}";
                var expectedSignature = ComputeHash(data);
                // The case-insensitive comparison accepts the hex signature in upper or lower
                // case; a null Signature never matches.
                return string.Equals(license.Signature, expectedSignature, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        
        private static string ComputeHash(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(input);
                var hash = sha256.ComputeHash(bytes);
                // SHA-256 gives 32 bytes, which BitConverter renders as dash-separated pairs.
                // Removing the dashes and lowering the case leaves a 64-character lowercase hex
                // string.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Создать лицензию (для генератора - не используется в плагине)
        /// </summary>
        public static void CreateLicense(DateTime expirationDate)
        {
            try
            {
                // Uses the same date format and SecretKey as VerifySignature, so a file written
                // here passes the signature check.
                var data = $"{expirationDate:yyyy-MM-dd}{SecretKey}";
                var signature = ComputeHash(data);
                
                var license = new LicenseInfo
                {
                    ExpirationDate = expirationDate,
                    Signature = signature
                };
                
                var json = JsonConvert.SerializeObject(license, Formatting.Indented);
                // Overwrites any existing license.json at LicenseFilePath.
                File.WriteAllText(LicenseFilePath, json);
                
                PluginContext.Log.Info($"License created: valid until {expirationDate:dd.MM.yyyy}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Error creating license: {ex.Message}", ex);
                // After logging, the exception is rethrown so the caller learns that creation
                // failed.
                throw;
            }
        }
        
        /// <summary>
        /// Получить дату окончания лицензии
        /// </summary>
        public static DateTime? GetExpirationDate()
        {
            try
            {
                // Reads only the file or the embedded license; neither the server nor the
                // signature is consulted. The returned date can therefore belong to a license that
                // IsLicenseValid rejects. Because the embedded fallback always exists, null comes
                // back only when an exception escapes.
                if (TryResolveLicense(out var license, out _))
                {
                    return license?.ExpirationDate;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
