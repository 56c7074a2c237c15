/*
 * Checks in DataAnnotations ValidationResult form that a configured path names an existing
 * directory.
 */
namespace mideVex.Zalvinor.Transfer.ClientShared
{
    using System.ComponentModel.DataAnnotations;
    using System.IO;

    public class PropertyValidation
    {
        public static ValidationResult ValidateDirectoryExists(string path)
        {
            // A null or empty path counts as valid, so leaving the field blank passes; only a
            // nonempty path that is not an existing directory fails.
            if (string.IsNullOrEmpty(path))
            {
                return ValidationResult.Success;
            }

            var directoryExists = Directory.Exists(path);
            if (directoryExists)
            {
                return ValidationResult.Success;
            }
            else
            {
                return new ValidationResult("Configuration_Tenant_Error_Field_NotDirectory");
            }
        }
    }
}
