namespace KeyFloat.Win.Services;

public enum LicenseActivationResult
{
    Activated,
    EmptyCode,
    InvalidCode,
    PersistenceFailed
}
