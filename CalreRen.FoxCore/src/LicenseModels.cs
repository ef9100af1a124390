/*
 * Holds license data that is stored as encrypted JSON, together with a per-tier daily task quota.
 * CanProcessTask first resets the counter once 24 hours have passed since LastTaskReset, then
 * compares the count with the tier's quota. IncrementTaskCount raises the count and writes the
 * whole object back to the given file path. PatreonValidationResult carries the outcome of a
 * remote membership check.
 */
using SecurityHelper;
using System;
using System.Windows.Forms;


namespace CalreRen.FoxCore
{
    /// <summary>
    /// Newtonsoft.Json writes enums as numbers by default, so changing these values changes how
    /// existing license files are read; the daily quotas are set in MaxDailyTasks, not here.
    /// </summary>
    public enum PatreonTier
    {
        Free,
        Symbolic,
        Community = 3,
        Professional = 10,
        Enterprise = 60
    }

    public enum TaskState
    {
        Pending = 1,
        Running = 2,
        Completed = 3,
        Failed = 4,
        TimedOut = 5,
        Cancelled = 6
    }

    public class LicenseInfo
    {
        public string PatreonEmail { get; set; }
        public PatreonTier Tier { get; set; }
        public DateTime LastValidation { get; set; }
        public string CompanyName { get; set; }

        // Campos para tracking de uso
        public int DailyTaskCount { get; set; } = 0;
        public DateTime LastTaskReset { get; set; } = DateTime.Now;

        /// <summary>
        /// A tier number with no case here, such as 2 read from a file, gets 0, which makes
        /// CanProcessTask always false; int.MaxValue makes Enterprise effectively unlimited.
        /// </summary>
        public int MaxDailyTasks
        {
            get
            {
                switch (Tier)
                {
                    case PatreonTier.Free: return 5;
                    case PatreonTier.Symbolic: return 10;
                    case PatreonTier.Community: return 25;
                    case PatreonTier.Professional: return 500;
                    case PatreonTier.Enterprise: return int.MaxValue;
                    default: return 0;
                }
            }
        }

        /// <summary>
        /// The window is a rolling 24 hours, not a calendar day: if the last reset was at 09:00, a
        /// call at 08:00 the next day is only 23 hours later and resets nothing. The reset stays in
        /// memory until something saves the object.
        /// </summary>
        public bool CanProcessTask()
        {
            // Resetear contador si es un nuevo día
            if ((DateTime.Now - LastTaskReset).TotalHours >= 24)
            {
                DailyTaskCount = 0;
                LastTaskReset = DateTime.Now;
            }

            return DailyTaskCount < MaxDailyTasks;
        }

        public void IncrementTaskCount(string licensePath)
        {
            // The count rises before the save, so it stays raised in memory even when the write
            // fails.
            DailyTaskCount++;

            // Guardar inmediatamente para el control en tiempo real
            try
            {
                // Serializes the whole object, including the get-only MaxDailyTasks; on reading
                // the file back that property is skipped because it has no setter.
                var jsonContent = Newtonsoft.Json.JsonConvert.SerializeObject(this);
                var updatedEncrypted = Cryptography.Encrypt(jsonContent);
                System.IO.File.WriteAllText(licensePath, updatedEncrypted);
            }
            catch (Exception ex)
            {
                // Failures only show a dialog and are not rethrown, so the caller cannot tell that
                // the save failed.
                MessageBox.Show($"Error updating task count in license file: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Método para mostrar información al usuario
        public string GetFeatureList()
        {
            // These texts repeat the quotas in MaxDailyTasks, so the two must be changed together;
            // an unknown tier gets an empty string.
            switch (Tier)
            {
                case PatreonTier.Free:
                    return "- 5 tareas diarias\r\n- Funcionalidades básicas";
                case PatreonTier.Symbolic:
                    return "- 10 tareas diarias\r\n- Funcionalidades básicas";
                case PatreonTier.Community:
                    return "- 25 tareas diarias\r\n- Funcionalidades básicas";
                case PatreonTier.Professional:
                    return "- 500 tareas diarias\r\n- Funcionalidades avanzadas";
                case PatreonTier.Enterprise:
                    return "- Tareas ilimitadas\r\n- Todas las funcionalidades\r\n- Soporte prioritario";
                default:
                    return "";
            }
        }
    }

    public class PatreonValidationResult
    {
        public bool IsValid { get; set; }
        public PatreonTier CurrentTier { get; set; }
        public DateTime? LastChargeDate { get; set; }
        public DateTime? NextChargeDate { get; set; }
        public double PledgeAmount { get; set; }
        public string PatronStatus { get; set; }
        public string Message { get; set; }
    }
}
