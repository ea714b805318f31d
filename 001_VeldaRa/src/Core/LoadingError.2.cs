namespace VeldaRa.Core
{
    public enum LoadingError
    {
        UNDEFINED = -1,
        SUCCESS,
        BAD_EXTENSION_FILE,
        FILE_IN_USE,
        SPECIAL_CHARACTERS,
        NO_FILE_PATH,
        ABORT_BY_USER,
        LICENSE,
        INCORE_INIT,
        INCORE_LOADFILE
    }

    public enum PclType
    {
        INCORE,
        OUTOFCORE
    }
}
