/*
 * Disables what the current edition lacks. The effects and output tabs and the clock, timecode and
 * DMX groups are locked, each labelled with the edition that provides it. Without export, the
 * render and convert buttons are disabled and given a tooltip naming the edition required.
 */
namespace VellaVia;

public partial class CueEditorForm
{
    // Grey out everything the current edition doesn't provide, with the edition hint on it.
    private void ApplyEditionLocks()
    {
        if (!Features.Effects) EditionUi.LockTab(tabEffects, "Effects", Edition.Pro);
        if (!Features.Surround) EditionUi.LockTab(tabOutput, "Surround and multichannel output", Edition.Ultimate);

        if (!Features.WallClock) EditionUi.LockGroup(grpClock, Edition.Pro);
        if (!Features.Timecode) EditionUi.LockGroup(grpTc, Edition.Pro);
        if (!Features.Dmx) EditionUi.LockGroup(grpDmx, Edition.Pro);
        if (!Features.Export)
            foreach (var b in new[] { btnRenderAudio, btnRenderFx, btnConvert })
            {
                b.Enabled = false;
                tipEditor.SetToolTip(b, Features.LockedText("Render and Convert", Edition.Pro));
            }
    }
}
