// Stand-in for MEC's former namespace MovementEffects: src/CommonDecisions/CommonDecisions.cs imports it and
// names nothing in it. This empty type only makes the namespace exist (its name clashes with nothing in MEC).
namespace MovementEffects {
    public static class LegacyNamespace { }
}
