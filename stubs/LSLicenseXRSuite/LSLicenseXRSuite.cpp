// Stands in for the LSLicenseXRSuite licence library that Dalnedex.License.LSLicenseXRSuite
// P/Invokes: a licence server that always refuses. Init, Release, SetLicenseServer and
// GetLicenseMode are plumbing; CheckLicense returns ERROR with a reason and an empty definition;
// CheckLicenseAsync reports the same by calling its callback synchronously, before it returns
// (the managed wrapper then hands the result to a new thread). Every other call returns false.
// Strings are UTF-16 (char16_t), bools one byte, enums 4-byte ints; reason buffers hold 256 chars.
#include <cstdint>
#include <cstring>
#include <mutex>
#include <string>

namespace
{
constexpr int StringLength = 256;
constexpr int MaxNumberOfToken = 20;

struct Date { int32_t year, month, day; };
struct Token { char16_t name[StringLength]; bool enabled; };
struct LicenseDefinition
{
    Date startDate, endDate;
    char16_t customerCompany[StringLength], customerName[StringLength], customerEmail[StringLength],
        customerPhone[StringLength], customerSite[StringLength];
    int32_t numberOfTokens;
    Token tokens[MaxNumberOfToken];
};
static_assert(sizeof(bool) == 1, "bools cross as one byte");
static_assert(sizeof(Token) == 514 && sizeof(LicenseDefinition) == 12868, "managed layout");

enum : int32_t { SUCCEEDED = 0, WARNING = 1, ERROR = 2 };
enum : int32_t { ONLINE = 0, OFFLINE = 1 };

typedef void (*ExpiredCallback)();
typedef void (*CheckCallback)(int32_t rc, LicenseDefinition definition, const char16_t *reason);

std::mutex g_lock;
int32_t g_mode = 0;
ExpiredCallback g_expired = nullptr;
std::u16string g_server;
uint16_t g_port = 0;

const char16_t *const NoLicence = u"No licence installed: this licence server stand-in always refuses";

// Writes p_text into a caller's buffer of StringLength characters, truncated and terminated.
void write(char16_t *p_buffer, const char16_t *p_text)
{
    if (!p_buffer)
        return;
    int l_n = 0;
    for (; l_n < StringLength - 1 && p_text[l_n]; ++l_n)
        p_buffer[l_n] = p_text[l_n];
    p_buffer[l_n] = u'\0';
}

bool refuse(char16_t *p_reason, const char16_t *p_text)
{
    write(p_reason, p_text);
    return false;
}
}

#define EXPORT extern "C" __attribute__((visibility("default")))

EXPORT bool LSLicenseXRSuite_Init(int32_t licenseMode, ExpiredCallback callback, char16_t *reason)
{
    std::lock_guard<std::mutex> l_guard(g_lock);
    g_mode = licenseMode;
    g_expired = callback;  // kept only: no licence is ever granted, so none expires
    write(reason, u"");
    return true;
}

EXPORT void LSLicenseXRSuite_Release()
{
    std::lock_guard<std::mutex> l_guard(g_lock);
    g_expired = nullptr;
}

EXPORT int32_t LSLicenseXRSuite_GetLicenseMode()
{
    std::lock_guard<std::mutex> l_guard(g_lock);
    return g_mode;
}

EXPORT int32_t LSLicenseXRSuite_CheckLicense(LicenseDefinition *licenseDefinition, char16_t *reason)
{
    if (licenseDefinition)
        std::memset(licenseDefinition, 0, sizeof(LicenseDefinition));
    write(reason, NoLicence);
    return ERROR;
}

EXPORT bool LSLicenseXRSuite_CheckLicenseAsync(CheckCallback callback)
{
    if (!callback)
        return false;
    LicenseDefinition l_definition;
    std::memset(&l_definition, 0, sizeof l_definition);
    callback(ERROR, l_definition, NoLicence);
    return true;
}

EXPORT bool LSLicenseXRSuite_VerifyGenuineOnline()
{
    return false;
}

EXPORT bool LSLicenseXRSuite_AskTrialLicense(uint32_t *trialDays)
{
    if (trialDays)
        *trialDays = 0;
    return false;
}

EXPORT bool LSLicenseXRSuite_SaveProductKey(int32_t, const char16_t *, char16_t *reason)
{
    return refuse(reason, u"Product key refused: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_ActivateLicense(char16_t *reason)
{
    return refuse(reason, u"Activation refused: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_ActivationRequestToFile(const char16_t *, char16_t *reason)
{
    return refuse(reason, u"No activation request written: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_ActivateFromFile(const char16_t *, char16_t *reason)
{
    return refuse(reason, u"Activation file refused: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_DeactivateLicense(bool, char16_t *reason)
{
    return refuse(reason, u"Nothing to deactivate: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_DeactivateLicenseRequestToFile(const char16_t *, bool, char16_t *reason)
{
    return refuse(reason, u"No deactivation request written: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_GetExtraData(int32_t *installationMode, char16_t *computerName, char16_t *userName,
                                          char16_t *reason)
{
    if (installationMode)
        *installationMode = ONLINE;
    write(computerName, u"");
    write(userName, u"");
    return refuse(reason, u"No licence data: this licence server stand-in always refuses");
}

EXPORT bool LSLicenseXRSuite_SetLicenseServer(int32_t, const char16_t *ipServer, uint16_t portServer, char16_t *reason)
{
    std::lock_guard<std::mutex> l_guard(g_lock);
    g_server = ipServer ? ipServer : u"";
    g_port = portServer;
    write(reason, u"");
    return true;
}

EXPORT bool LSLicenseXRSuite_DropLeaseToServer(char16_t *reason)
{
    return refuse(reason, u"No lease to drop: this licence server stand-in always refuses");
}
