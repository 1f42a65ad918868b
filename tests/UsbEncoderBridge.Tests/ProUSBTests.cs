namespace UsbEncoderBridgeAPI.Tests
{
    /// <summary>
    /// Result codes checked here: 0 written, -1 no encoder, -2 no card, -4 another card, -5
    /// write-protected, -6 check-out past.
    /// </summary>
    public class ProUSBTests
    {
        internal const string CardId = "04A1B2C3D4";
        internal static readonly string Encoder = Environment.GetEnvironmentVariable("PRORFL_ENCODER");
        /// <summary>
        /// PRORFL_ENCODER must be set. A null folder fails Path.Combine and with it every test of
        /// this class.
        /// </summary>
        internal static readonly string CardFile = Path.Combine(Encoder, "card");

        // Plugs the encoder in and lays a blank card with this id on it, or none
        internal static void LayCard(string id)
        {
            Directory.CreateDirectory(Encoder);
            File.Delete(CardFile);
            if (id != null)
                File.WriteAllText(CardFile, id + "\n");
        }

        [Fact]
        public void WriteGuestCardWritesTheStayToTheCardOnTheEncoder()
        {
            LayCard(CardId);
            var checkIn = DateTime.Now;

            Assert.Equal(0, ProUSB.WriteGuestCard(CardId, checkIn, checkIn.AddDays(2)));
            // The card holds check-in then check-out, each as ten digits yyMMddHHmm, back to back.
            Assert.Contains(checkIn.ToString("yyMMddHHmm") + checkIn.AddDays(2).ToString("yyMMddHHmm"), File.ReadAllText(CardFile));
        }

        [Fact]
        public void WriteGuestCardFailsOnAWriteProtectedCard()
        {
            LayCard(CardId);
            File.SetAttributes(CardFile, FileAttributes.ReadOnly);

            Assert.Equal(-5, ProUSB.WriteGuestCard(CardId, DateTime.Now, DateTime.Now.AddDays(1)));
        }

        [Fact]
        public void WriteGuestCardRefusesACheckoutAlreadyPast()
        {
            LayCard(CardId);

            Assert.Equal(-6, ProUSB.WriteGuestCard(CardId, DateTime.Now.AddDays(-2), DateTime.Now.AddMinutes(-1)));
        }

        [Fact]
        public void WriteGuestCardNeedsThePluggedEncoder()
        {
            LayCard(null);
            // The folder was emptied first, as a non-recursive Directory.Delete needs.
            Directory.Delete(Encoder);

            Assert.Equal(-1, ProUSB.WriteGuestCard(CardId, DateTime.Now, DateTime.Now.AddDays(1)));
        }

        [Fact]
        public void CardJobsNeedACardOnTheEncoder()
        {
            LayCard(null);

            Assert.Equal(-2, ProUSB.WriteGuestCard(CardId, DateTime.Now, DateTime.Now.AddDays(1)));
            // AssignRoomToCard reports failures as the code in text.
            Assert.Equal("-2", ProUSB.AssignRoomToCard());
            LayCard(CardId);
            Assert.Equal(CardId, ProUSB.AssignRoomToCard());
        }

        [Fact]
        public void WriteGuestCardRefusesAnotherCard()
        {
            LayCard("0BADC0DE");

            Assert.Equal(-4, ProUSB.WriteGuestCard(CardId, DateTime.Now, DateTime.Now.AddDays(1)));
            // A refused card is left byte for byte as it was.
            Assert.Equal("0BADC0DE\n", File.ReadAllText(CardFile));
            Assert.Equal("0BADC0DE", ProUSB.AssignRoomToCard());
        }

        [Fact]
        public void AssignRoomToCardAnswersTheIdOfTheCardOnTheEncoder()
        {
            LayCard(CardId);

            Assert.Equal(CardId, ProUSB.AssignRoomToCard());
        }
    }
}
