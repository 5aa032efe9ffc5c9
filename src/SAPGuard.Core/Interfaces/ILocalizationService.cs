/*
 * Looks up localized strings by key, optionally formatted with args, switches the language and
 * reports right-to-left layout.
 */
using SAPGuard.Core.Enums;

namespace SAPGuard.Core.Interfaces;

public interface ILocalizationService
{
    string Get(string key);
    string Get(string key, params object[] args);
    AppLanguage CurrentLanguage { get; }
    void SetLanguage(AppLanguage language);
    bool IsRtl { get; }
}
