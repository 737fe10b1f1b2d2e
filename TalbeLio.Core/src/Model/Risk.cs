/*
 * Declares four risk levels; default(Risk) is Safe, the first member.
 */
namespace TalbeLio.Core.Model;

public enum Risk { Safe, Review, Caution, Info }
