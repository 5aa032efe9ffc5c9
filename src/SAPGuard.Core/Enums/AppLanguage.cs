/*
 * Lists six interface languages; English is the default value, zero.
 */
namespace SAPGuard.Core.Enums;

public enum AppLanguage
{
    English,
    Arabic,
    German,
    French,
    Spanish,
    Japanese
}
