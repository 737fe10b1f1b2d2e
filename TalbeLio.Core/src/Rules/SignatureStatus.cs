/*
 * Declares two signature states; default(SignatureStatus) is Valid, the first member.
 */
namespace TalbeLio.Core.Rules;

public enum SignatureStatus { Valid, UnsignedDevelopment }
