namespace ZaltaVel.Logic {
    // Why an Embrace is turned away, one verdict per refusal reason.
    public enum EmbraceOutcome { Ok, NoRecord, AlreadyVampire, InvalidSire, GenerationFull, SireCannotEmbrace, NoSire }
}
