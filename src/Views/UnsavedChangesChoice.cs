/*
 * Defines three possible answers when unsaved changes would otherwise be lost.
 */
namespace FTPit.Views;

public enum UnsavedChangesChoice
{
    SaveChanges,
    DiscardChanges,
    Cancel
}
