/*
 * Names three states a form can be in.
 */
namespace BackupManager 
{
    public enum FormState 
    { 
        Ready, 
        Loading, 
        Downloading
    }
}
