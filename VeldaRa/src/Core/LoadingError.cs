/*
 * Status codes for loading a cloud: UNDEFINED is -1, SUCCESS is 0 and the rest count up from 1.
 */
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
        INCORE_LOADFILE,
    }
}
