namespace VellaVia
{
    // How a dialog's choice button looks.
    public enum ChoiceStyle { Normal, Primary, Go, Danger, Cancel }
}
