/*
 * User permissions numbered 1 to 14 with no gaps. The value 0 names no permission, so a default
 * Permission is undefined.
 */
namespace Aldabex.PollStudio.Models
{
    public enum Permission
    {
        ManageUsers = 1,
        ManageQuota = 2,
        EditProfile = 3,
        AccessData = 4,
        ExportDeviceData = 5,
        SyncAll = 6,
        FieldStatus = 7,
        Scripting = 8,
        BackendWork = 9,
        NewInterview = 10,
        SurveyFilesAccess = 11,
        Audit = 12,
        RemoveProject = 13,
        AllowTest = 14
    }
}
