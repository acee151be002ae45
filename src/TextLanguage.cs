/*
 * Language options for shown text: automatic, Chinese or English.
 */
namespace HostReviveModFX;

public enum TextLanguage { Auto, Chinese, English }
