using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Wraps proRFL.dll for the USB card encoder. After a successful initializeUSB, every path out of a
/// public operation calls CloseUSB.
/// </summary>
internal class ProUSB
{
    /// <summary>
    /// This device type is passed to every native call.
    /// </summary>
    const byte USB_TYPE = 1;
    private const string path = @"Runtime\proRFL.dll";

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int initializeUSB(byte usbType);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int ReadCard(byte usbType, [Out] byte[] buffData);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern void CloseUSB(byte usbType);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int ReadCardID_T5557(byte usbType, [Out] byte[] buffData);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int CardErase(byte usbType, int dlsCoID, byte[] cardHexStr);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int GuestCard(byte usbType, int dlsCoID, byte CardNo, byte dai, byte LLock, byte pdoors, [In] byte[] BDate, [In] byte[] EDate, [In] byte[] LockNo, [Out] byte[] cardHexStr);

    [DllImport(path, CallingConvention = CallingConvention.StdCall)]
    public static extern int Buzzer(byte usbType, byte t);


    /// <summary>
    /// Returns 0 on success. Errors: -6 if checkout has passed, -1 if there is no encoder, -2 if
    /// there is no card, -4 if the card on the encoder is not cardId, and -5 if encoding fails.
    /// </summary>
    public static int WriteGuestCard(string cardId, DateTime checkIn, DateTime checkOut)
    {

        DateTime now = DateTime.Now;

        // Checked before touching the device, so a past checkout never opens it.
        if (now > checkOut)
        {
            Console.WriteLine("Checkout date/time "+ checkOut.ToString("yyyy-MM-dd hh:mm:ss") +" cannot be earlier than the current date/time "+ now.ToString("yyyy-MM-dd hh:mm:ss"));
            return -6;
        }

        int initStatus = initializeUSB(USB_TYPE);
        if (initStatus != 0)
        {
            Console.WriteLine("Failed to initialize, Encoder not connected");
            return -1;
        }


        int cardDetectStatus = CheckIfCardIsPlaced();
        if (cardDetectStatus != 0)
        {
            CloseUSB(USB_TYPE);
            return cardDetectStatus;
        }

        // A failed read returns "-3". That does not equal a real card ID, so the call also ends
        // with -4.
        var detectedID = ReadCardID();
        if (detectedID != cardId)
        {
            Console.WriteLine("An attempt to issue the card incorrectly has been blocked.");
            CloseUSB(USB_TYPE);
            return -4;
        }

        try
        {
            // Parameters
            int dlsCoID = 0;
            byte cardNo = 1;        // Guest card
            byte dai = 0;
            byte lLock = 1;
            byte pdoors = 1;

            // For example, 2025-03-07 14:30 becomes "2503071430", exactly 10 ASCII bytes.
            byte[] bDate = FixedBytes(checkIn.ToString("yyMMddHHmm"), 10);
            byte[] eDate = FixedBytes(checkOut.ToString("yyMMddHHmm"), 10);
            byte[] lockNo = FixedBytes("01020399", 8);
            // Output buffer that the DLL fills with the card's hex text.
            byte[] cardHex = new byte[64];
            int result = GuestCard(USB_TYPE, dlsCoID, cardNo, dai, lLock, pdoors, bDate, eDate, lockNo, cardHex);

            if (result == 0)
            {
                Console.WriteLine("Guest card issued successfully!");
                // Strips the unused zero bytes left at the end of the fixed buffer.
                string hexStr = Encoding.ASCII.GetString(cardHex).Trim('\0');
                Console.WriteLine("Card Hex: " + hexStr);
                Buzzer(USB_TYPE, 100);
            }
            else
            {
                Console.WriteLine("Failed to issue guest card. Error: " + result);
                return -5;
            }
        }
        finally
        {
            // Runs on both the success path and the -5 return.
            CloseUSB(USB_TYPE);
        }
        return 0;
    }

    /// <summary>
    /// Returns the card ID on success. Otherwise returns an error code as text: "-1", "-2" or "-5".
    /// A failed ID read after encoding yields "-3".
    /// </summary>
    public static string AssignRoomToCard()
    {
        string cardID = "";
        int initStatus = initializeUSB(USB_TYPE);
        if (initStatus != 0)
        {
            Console.WriteLine("Failed to initialize, Encoder not connected");
            return "-1";
        }

        int cardDetectStatus = CheckIfCardIsPlaced();
        if (cardDetectStatus != 0)
        {
            CloseUSB(USB_TYPE);
            return cardDetectStatus.ToString();
        }

        try
        {
            // Parameters
            int dlsCoID = 0;
            byte cardNo = 1;        // Guest card
            byte dai = 0;
            byte lLock = 1;
            byte pdoors = 1;
            // Both dates are set 365 days before now, so the encoded validity window lies entirely
            // in the past.
            DateTime yearAgo = DateTime.Now.AddDays(-365);
            byte[] bDate = FixedBytes(yearAgo.ToString("yyMMddHHmm"), 10);
            yearAgo = DateTime.Now.AddDays(-365);
            byte[] eDate = FixedBytes(yearAgo.ToString("yyMMddHHmm"), 10);
            byte[] lockNo = FixedBytes("01020399", 8);
            byte[] cardHex = new byte[64];

            // Call DLL function
            int result = GuestCard(USB_TYPE, dlsCoID, cardNo, dai, lLock, pdoors, bDate, eDate, lockNo, cardHex);

            if (result == 0)
            {
                Console.WriteLine("Guest Card Assigned Successfully To A Room");
                string hexStr = Encoding.ASCII.GetString(cardHex).Trim('\0');
                Console.WriteLine("Card Hex: " + hexStr);
                // The ID is read after encoding, while the device is still open.
                cardID = ReadCardID();
                Buzzer(USB_TYPE, 100);
            }
            else
            {
                Console.WriteLine("Failed to issue guest card. Error: " + result);
                return "-5";
            }
        }
        finally
        {
            CloseUSB(USB_TYPE);
        }
        return cardID;
    }

    /// <summary>
    /// Returns 0 if the decoded buffer starts with "551" or "501", otherwise -2. Only the buffer
    /// content decides, not ReadCard's return value.
    /// </summary>
    private static int CheckIfCardIsPlaced()
    {

        // Check if card is present
        byte[] cardData = new byte[1024];
        ReadCard(USB_TYPE, cardData);

        // Decode card data as string (ASCII-coded HEX)
        string asciiCode = Encoding.ASCII.GetString(cardData).Trim('\0');

        if (!asciiCode.StartsWith("551") && !asciiCode.StartsWith("501"))
        {
            Console.WriteLine("No card was detected");
            return -2;
        }
        return 0;
    }


    /// <summary>
    /// Returns the card ID as ASCII hex text, or "-3" if the native read fails.
    /// </summary>
    private static string ReadCardID()
    {
        // 32 bytes: 16 bytes of card data as ASCII HEX
        byte[] buffData = new byte[32];

        // Call DLL
        int result = ReadCardID_T5557(USB_TYPE, buffData);

        if (result == 0)
        {
            // Decode as ASCII (card data is HEX in ASCII)
            return Encoding.ASCII.GetString(buffData).TrimEnd('\0');
        }
        else
        {
            return "-3";
        }
    }

    // Helper: convert string to fixed-length byte array
    private static byte[] FixedBytes(string text, int length)
    {
        byte[] data = Encoding.ASCII.GetBytes(text);
        // Shorter text is padded with zero bytes and longer text is cut to length. For example,
        // "01020399" at length 8 stays unchanged.
        Array.Resize(ref data, length);
        return data;
    }

    /// <summary>
    /// Bound from the JSON body of POST /api/writecard.
    /// </summary>
    public record WriteCardRequest(
    string cardId,
    DateTime checkIn,
    DateTime checkOut
);
    public record VerifyCardRequest(
    int hotelId,
    string RoomNumber
);
}
