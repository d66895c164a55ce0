namespace HomeStream.Tests; public class Smoke { [Fact] public void Builds() { } }
