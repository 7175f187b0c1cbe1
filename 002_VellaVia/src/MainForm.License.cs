namespace VellaVia;

public partial class MainForm
{
    /// <summary>Checks the licence in with the server, in the background. No server or no answer keeps what is stored;
    /// an answer may change the edition, and a licence whose free updates ended before this version is told about.</summary>
    private async void LicenseCheckIn()
    {
        ActivationResult? response = await Licensing.CheckInAsync();
        if (response == null || IsDisposed) return;
        UpdateTitle();
        UpdateTransportState();
        if (response.Status == ActivationState.UpdatesExpired) TellLicense(UpdatesExpiredMessage());
    }
}
