namespace FTPit.Views;

public enum GenericDialogMode
{
    Input,
    Confirm,
    Info
}
