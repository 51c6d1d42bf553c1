/*
 * Defines three delivery policy string constants and a separate enum of three layout adoption
 * sources.
 */
namespace Pelrenor.Domain;

public static class CadDeliveryPolicies
{
    public const string Quick = "quick";
    public const string Formal = "formal";
    public const string DevelopmentFixture = "development_fixture";
}

public enum CadLayoutAdoptionSource
{
    User,
    QuickPolicy,
    DevelopmentFixture
}
