/*
 * Declares three forecast outcomes; default(ForecastStatus) is Inconclusive, the first member.
 */
namespace TalbeLio.Core.Forecast;

public enum ForecastStatus { Inconclusive, NotDeclining, Forecast }
