/*
 * The kinds of installation an UpdateInfoConfig's Tipo can select.
 */
namespace Updates.Common
{
    public enum UpdateType
    {
        SIGE3,
        SIGE3WS,
        SIGE3Portal
    }
}
