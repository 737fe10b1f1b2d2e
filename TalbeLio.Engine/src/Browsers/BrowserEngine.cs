/*
 * Names two browser engine families and three kinds of browser privacy data.
 */
namespace TalbeLio.Engine.Browsers;

public enum BrowserEngineKind { Chromium, Firefox }

public enum PrivacyItemKind { Cache, Cookies, History }
