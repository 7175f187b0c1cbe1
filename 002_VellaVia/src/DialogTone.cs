namespace VellaVia
{
    // The tone of a dialog.
    public enum DialogTone { Info, Question, Warning, Danger }
}
