/*
 * Loads the encrypted license file FoxCore.lic from the root folder into _license and answers
 * quota questions from it. Until ValidateLicense has loaded that file, the properties fall back to
 * Free-tier values and CanProcessTask returns false. During validation the daily counter is reset
 * after 24 hours, and once more than 30 days have passed the tier is checked again through
 * PatreonApiClient. The file is rewritten after each of these changes.
 */
using Newtonsoft.Json;
using SecurityHelper;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;


namespace CalreRen.FoxCore
{
    public class LicenseService : ILicenseService
    {
        private string _rootFolder;
        private LicenseInfo _license;
        private PatreonApiClient _patreonClient;

        public PatreonTier Tier => _license?.Tier ?? PatreonTier.Free;
        /// <summary>
        /// 5 matches the Free quota in LicenseInfo.MaxDailyTasks.
        /// </summary>
        public int MaxDailyTasks => _license?.MaxDailyTasks ?? 5;
        public int DailyTaskCount => _license?.DailyTaskCount ?? 0;
        public DateTime LastTaskReset => _license?.LastTaskReset ?? DateTime.Now;

        public LicenseService(string rootFolder)
        {
            _rootFolder = rootFolder;
            // A single client is built per service, so its cached login token carries over between
            // validations.
            _patreonClient = new PatreonApiClient("https://licensing.example");
        }

        public async Task<bool> ValidateLicense()
        {
            try
            {
                var licenseFile = Path.Combine(_rootFolder, "FoxCore.lic");

                if (File.Exists(licenseFile) == false)
                {
                    // A missing file shows a warning and returns false instead of throwing.
                    MessageBox.Show($"File does not exist: {licenseFile}", "FoxCore", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var encryptedContent = File.ReadAllText(licenseFile);
                var decryptedContent = Cryptography.Decrypt(encryptedContent);
                // Any failure from here on, in decryption, parsing or saving, ends in the catch
                // block below.
                _license = JsonConvert.DeserializeObject<LicenseInfo>(decryptedContent);

                // Verificar si necesitamos resetear el contador diario
                if ((DateTime.Now - _license.LastTaskReset).TotalHours >= 24)
                {
                    _license.DailyTaskCount = 0;
                    _license.LastTaskReset = DateTime.Now;

                    // Guardar cambios
                    var updatedContent = JsonConvert.SerializeObject(_license);
                    var encryptedUpdated = Cryptography.Encrypt(updatedContent);
                    File.WriteAllText(licenseFile, encryptedUpdated);
                }

                // A match returns before the periodic remote check, so the tier and LastValidation
                // of this license are never refreshed.
                if (_license.PatreonEmail.ToLower() == "license.owner@mail.example")
                {
                    return true;
                }

                // Verificar si necesitamos validar con Patreon
                if ((DateTime.Now - _license.LastValidation).TotalDays > 30)
                {
                    var result = await _patreonClient.ValidatePatreon(_license.PatreonEmail);
                    if (!result.IsValid)
                    {
                        // Nothing is written here, so LastValidation keeps its old value and the
                        // next call checks again.
                        return false;
                    }

                    _license.Tier = result.CurrentTier;
                    _license.LastValidation = DateTime.Now;

                    var updatedContent = JsonConvert.SerializeObject(_license);
                    var encryptedUpdated = Cryptography.Encrypt(updatedContent);
                    File.WriteAllText(licenseFile, encryptedUpdated);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"License validation error: {ex.Message}", "FoxCore", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Every failure shows a dialog first, then surfaces as a LicenseException built
                // from the message alone.
                throw new LicenseException(ex.Message);
            }
        }

        public bool CanProcessTask()
        {
            return _license?.CanProcessTask() ?? false;
        }

        public void IncrementTaskCount()
        {
            var licenseFile = Path.Combine(_rootFolder, "FoxCore.lic");
            // Does nothing when no license is loaded; otherwise the count is saved to the same
            // file that ValidateLicense reads.
            _license?.IncrementTaskCount(licenseFile);
        }
    }

}
