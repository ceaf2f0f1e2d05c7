using System;
using System.Buffers.Binary;
using DarkSun.Core.Frontend;

namespace DarkSun.Host.Sdl;

/// <summary>
/// Converts SDL 3 keyboard and mouse events into the engine's event-queue
/// records. The host owns all SDL complexity: keycode tables and modifier
/// state. What it emits is the game's own format: little-endian
/// <c>kind</c> / <c>length</c> / payload records. A key record carries one
/// key word and the BIOS shift bits in force when it was queued.
///
/// Which press gives which key word is decided here, once, for the US
/// keyboard layout.
/// </summary>
internal sealed class SdlInput
{
    /// <summary>The event-queue record layout the engine reader consumes.</summary>
    public const ushort KeyKind         = 1;
    public const ushort MouseKind       = 2;
    /// <summary>
    /// Bytes 0-1 hold the kind and 2-3 the record length. Bytes 4-5 are never written and stay
    /// zero, the key word sits at offset 6 and the shift bits at offset 8.
    /// </summary>
    public const int    KeyRecordSize   = 4 + 2 + 2 + 2;     // 10: header, key, modifiers
    /// <summary>
    /// Same header as the key record, then x at 6 and y at 8, with the condition bits written
    /// twice, at 10 and at 12.
    /// </summary>
    public const int    MouseRecordSize = 4 + 2 + 2 + 2 + 2 + 2;   // 14

    /// <summary>The mouse-condition bits.</summary>
    public const ushort Moved         = 0x01;
    public const ushort LeftPress     = 0x02;
    public const ushort LeftRelease   = 0x04;
    public const ushort RightPress    = 0x08;
    public const ushort RightRelease  = 0x10;
    public const ushort MiddlePress   = 0x20;
    public const ushort MiddleRelease = 0x40;

    /// <summary>The queued-key modifier bits - the BIOS shift flags.</summary>
    public const byte RightShift = 0x01;
    public const byte LeftShift  = 0x02;
    public const byte Control    = 0x04;
    public const byte Alt        = 0x08;
    public const byte NumLock    = 0x20;
    public const byte CapsLock   = 0x40;

    // SDL 3 modifier-state bits the shift state is built from.
    private const ushort ModLeftShift  = 0x0001;
    private const ushort ModRightShift = 0x0002;
    private const ushort ModLeftCtrl   = 0x0040;
    private const ushort ModRightCtrl  = 0x0080;
    private const ushort ModLeftAlt    = 0x0100;
    private const ushort ModRightAlt   = 0x0200;
    private const ushort ModNum        = 0x1000;
    private const ushort ModCaps       = 0x2000;

    // SDL 3 scancodes the translation names. `PcScan` is indexed by the
    // offset from `ScancodeFirst`.
    private const int ScancodeFirst      = 4;    // SDL_SCANCODE_A
    private const int ScancodeF1         = 58;
    private const int ScancodeF12        = 69;
    private const int ScancodeInsert     = 73;
    private const int ScancodeUp         = 82;
    private const int ScancodeKeypadDivide = 84;
    private const int ScancodeKeypadMultiply = 85;
    private const int ScancodeKeypadMinus = 86;
    private const int ScancodeKeypadPlus = 87;
    private const int ScancodeKeypadEnter = 88;
    private const int ScancodeKeypad1    = 89;
    private const int ScancodeKeypad0    = 98;
    private const int ScancodeKeypadPeriod = 99;
    private const int FunctionKeysBeforeEleven = 10;

    // Plain / shifted glyph rows for the U.S. 104-key layout, indexed by the
    // PC scan code.
    private const string Plain     = "\0\u001B1234567890-=\u0008\tqwertyuiop[]\r\0asdfghjkl;'`\0\\zxcvbnm,./";
    private const string Shifted   = "\0\u001B!@#$%^&*()_+\u0008\0QWERTYUIOP{}\r\0ASDFGHJKL:\"~\0|ZXCVBNM<>?";

    private InputQueue _queue;
    /// <summary>
    /// The last shift state seen. Key compares each event's modifiers against it to decide whether
    /// a transition record is due.
    /// </summary>
    private byte _shift;
    private int _x, _y;

    public SdlInput(InputQueue queue, byte initialShift = 0)
    {
        _queue = queue;
        _shift = initialShift;
        // The pointer starts at the centre of the 320x200 frame; 160 is already even.
        _x = 160;
        _y = 100;
        KeysEnabled = true;
        MouseEnabled = true;
    }

    /// <summary>
    /// Whether key events become queue records. Modifier state keeps
    /// tracking regardless, so a key held across the change still leaves
    /// correctly.
    /// </summary>
    public bool KeysEnabled { get; set; }

    /// <summary>Whether mouse events become queue records - see <see cref="KeysEnabled"/>.</summary>
    public bool MouseEnabled { get; set; }

    /// <summary>
    /// Records the queue declined to store.
    /// </summary>
    public int Dropped { get; private set; }

    /// <summary>
    /// The last recorded pointer position in the frame's own 320x200
    /// coordinate space, x rounded down to an even pixel.
    /// </summary>
    public (int X, int Y) Pointer => (_x, _y);

    /// <summary>
    /// The shift bits the host currently tracks.
    /// </summary>
    public byte Shift => _shift;

    /// <summary>Shift bits for the keyboard modifier state a frame reports.</summary>
    public static byte ShiftState(ushort mod) =>
        (byte)(0
             | ((mod & ModRightShift) != 0 ? RightShift : 0)
             | ((mod & ModLeftShift) != 0 ? LeftShift : 0)
             | ((mod & (ModLeftCtrl | ModRightCtrl)) != 0 ? Control : 0)
             | ((mod & (ModLeftAlt | ModRightAlt)) != 0 ? Alt : 0)
             | ((mod & ModNum) != 0 ? NumLock : 0)
             | ((mod & ModCaps) != 0 ? CapsLock : 0));

    /// <summary>
    /// The host's current shift state, as SDL reports it right now.
    /// </summary>
    public static byte CurrentShift() => ShiftState(SdlNative.SDL_GetModState());

    /// <summary>
    /// Feed one SDL event. Returns whether it produced a queued record.
    /// Quit and window events are the host's own business.
    /// </summary>
    public bool Handle(in SdlNative.SdlEvent e)
    {
        switch (e.Type)
        {
            case SdlNative.EventKeyDown:
                return Key(e.Keyboard.Scancode, e.Keyboard.Mod, down: true);
            case SdlNative.EventKeyUp:
                return Key(e.Keyboard.Scancode, e.Keyboard.Mod, down: false);
            case SdlNative.EventMouseMotion:
                return Move((int)e.Motion.X, (int)e.Motion.Y);
            case SdlNative.EventMouseButtonDown:
                return Button(e.Button.Button, down: true, (int)e.Button.X, (int)e.Button.Y);
            case SdlNative.EventMouseButtonUp:
                return Button(e.Button.Button, down: false, (int)e.Button.X, (int)e.Button.Y);
            default:
                return false;
        }
    }

    /// <summary>
    /// A key transition. A change in the shift state queues its own
    /// transition record first; a press with a key word of its own then
    /// queues one record, keyed by the press's own modifier state.
    /// </summary>
    public bool Key(int scancode, ushort mod, bool down)
    {
        bool queued = false;

        // The state comes from the event's own modifier field, so a change that happened while no
        // key event arrived shows up on the next key event.
        byte shift = ShiftState(mod);
        if (shift != _shift)
        {
            // One transition record per change: the changed bits, with a
            // release marker when the change cleared them.
            byte transition = (byte)(_shift ^ shift);
            // Left Shift pressed from 0 gives 0x0002, and released gives 0x0802. If one event both
            // sets and clears bits, any bit left set suppresses the release marker.
            ushort word = (ushort)((((shift & transition) != 0 ? 0 : 8) << 8) | transition);
            // Updated before appending, so tracking stays right even when KeysEnabled makes
            // AppendKey drop the record.
            _shift = shift;
            queued |= AppendKey(word, shift);
        }

        // Releases queue nothing beyond the transition. SDL's modifier scancodes lie above the
        // PcScan range, so a bare Shift press queues only its transition record.
        if (down)
        {
            ushort? word = Translate(scancode, shift);
            if (word is not null)
            {
                queued |= AppendKey(word.Value, shift);     // shift now includes this key's own modifiers
            }
        }
        return queued;
    }

    /// <summary>
    /// Translate a symbol (Escape, Return, Backspace, the Up and Down arrow
    /// keycodes, or a printable ASCII glyph) to the key word the engine
    /// reads. The caller queues it as an ordinary key record, so every
    /// reader sees it exactly as a physical press. `null` when no key types
    /// the glyph, plain or shifted, in the U.S. layout this map encodes.
    /// </summary>
    public static ushort? KeyWordOf(int symbol)
    {
        switch (symbol)
        {
            // 283 is 0x011B: scan 1, glyph 0x1B. Likewise 7181 is 0x1C0D and 3592 is 0x0E08.
            case 0x1B: return 283;          // Escape
            case 0x0D: return 7181;         // Return
            // SDL keycodes for keys without a character are the scancode with bit 30 set. 0x52 is
            // ScancodeUp, and the word is scan 0x48 with no glyph.
            case 0x40000052: return 0x4800; // SDLK_UP
            case 0x40000051: return 0x5000; // SDLK_DOWN
            case 0x08: return 3592;         // Backspace
        }

        // Past the specials, only printable ASCII can match a glyph. Tab and other control codes
        // give null.
        if (symbol < 0x20 || symbol >= 0x7F)
        {
            return null;
        }

        // Lower SDL scancodes are searched first, and plain before shifted. So '1' and '/' resolve
        // to the main block rather than the keypad, and '\' resolves to scancode 49 rather than
        // 50.
        for (int scan = ScancodeFirst; scan < 100; scan++)
        {
            foreach (byte shift in new byte[] { 0, LeftShift })
            {
                ushort? word = Translate(scan, shift);
                if (word is not null && (word.Value & 0xFF) == symbol)
                {
                    return word;
                }
            }
        }
        return null;
    }

    /// <summary>Queue a pre-built key word, typed-text path - see <see cref="KeyWordOf"/>.</summary>
    public bool KeyWord(ushort word)
    {
        // Uses the tracked shift state, since typed text carries no modifier field of its own.
        return AppendKey(word, _shift);
    }

    /// <summary>
    /// Re-seed the recorded pointer position without appending any record.
    /// </summary>
    public void Place(int x, int y)
    {
        // Same rounding as Mouse: 321 clamps to 319, then even-rounds to 318.
        int X = Math.Clamp(x, 0, 319);
        int Y = Math.Clamp(y, 0, 199);
        _x = X & ~1;
        _y = Y;
    }

    /// <summary>Queue a pointer movement, if the pointer actually moved.</summary>
    public bool Move(int x, int y) => Mouse(0, x, y);

    /// <summary>Queue a button transition, with the pointer at the transition.</summary>
    public bool Button(byte button, bool down, int x, int y)
    {
        // Other buttons give 0, and the short-circuit below then leaves the recorded position
        // untouched.
        ushort condition = button switch
        {
            SdlNative.ButtonLeft => down ? LeftPress : LeftRelease,
            SdlNative.ButtonRight => down ? RightPress : RightRelease,
            SdlNative.ButtonMiddle => down ? MiddlePress : MiddleRelease,
            _ => 0,
        };
        return condition != 0 && Mouse(condition, x, y);
    }

    private bool Mouse(ushort condition, int x, int y)
    {
        x = Math.Clamp(x, 0, 319) & ~1;
        y = Math.Clamp(y, 0, 199);
        // Moved is added to button records too when the position changed. A motion that rounds to
        // the same even pixel queues nothing.
        if (x != _x || y != _y)
        {
            condition |= Moved;
        }
        // Stored even when MouseEnabled is off, so the first record after re-enabling compares
        // against the latest position.
        _x = x;
        _y = y;
        if (condition == 0 || !MouseEnabled)
        {
            return false;
        }

        byte[] record = new byte[MouseRecordSize];
        BinaryPrimitives.WriteUInt16LittleEndian(record, MouseKind);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(2), MouseRecordSize);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), (ushort)x);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(8), (ushort)y);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(10), condition);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(12), condition);
        return Append(record);
    }

    private bool AppendKey(ushort key, byte shift)
    {
        if (!KeysEnabled)
        {
            return false;
        }
        byte[] record = new byte[KeyRecordSize];
        BinaryPrimitives.WriteUInt16LittleEndian(record, KeyKind);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(2), KeyRecordSize);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(6), key);
        BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(8), shift);
        return Append(record);
    }

    private bool Append(byte[] record)
    {
        // Any nonzero result counts as a refusal.
        if (_queue.Append(record) != 0)
        {
            Dropped++;
            return false;
        }
        return true;
    }

    /// <summary>
    /// The key word the engine reads for this scan + modifier combination, or
    /// null where the key has no word of its own. Word layout: high byte the
    /// PC scan code (or an extended code for function keys and modified gray
    /// keys), low byte the glyph.
    /// </summary>
    public static ushort? Translate(int scancode, byte shift)
    {
        // PcScan covers SDL scancodes 4 through 100; anything outside, or a zero entry, has no
        // word.
        if (scancode < ScancodeFirst || scancode >= ScancodeFirst + PcScan.Length
            || PcScan[scancode - ScancodeFirst] == 0)
        {
            return null;                                            // keys the layout has no source for
        }

        byte scan = PcScan[scancode - ScancodeFirst];
        bool shiftHeld = (shift & (LeftShift | RightShift)) != 0;
        bool ctrl = (shift & Control) != 0;
        bool alt = (shift & Alt) != 0;
        bool caps = (shift & CapsLock) != 0;
        bool numLock = (shift & NumLock) != 0;

        // Function keys never carry a glyph. Alt outranks Control, which outranks Shift. For
        // example, Shift+F3 is 0x5600 and Alt+F12 is 0x8C00.
        if (scancode is >= ScancodeF1 and <= ScancodeF12)
        {
            int index = scancode - ScancodeF1;
            int rowBase, shiftedBase, controlBase, altBase;
            if (index < FunctionKeysBeforeEleven)                  // F1-F10
            {
                rowBase = 59;                                      // F1 plain 0x3B
                shiftedBase = 84;                                  // F1 shifted 0x54
                controlBase = 94;                                  // F1 Control 0x5E
                altBase = 104;                                     // F1 Alt-held 0x68
            }
            else
            {                                                      // F11-F12
                rowBase = 133;                                     // F11 plain 0x85
                shiftedBase = 135;                                 // F11 shifted 0x87
                controlBase = 137;                                 // F11 Control 0x89
                altBase = 139;                                     // F11 Alt-held 0x8B
            }
            var row = index < FunctionKeysBeforeEleven ? index : index - FunctionKeysBeforeEleven;
            return alt ? (ushort)((altBase + row) << 8)
                 : ctrl ? (ushort)((controlBase + row) << 8)
                 : shiftHeld ? (ushort)((shiftedBase + row) << 8)
                 : (ushort)((rowBase + row) << 8);
        }

        // Must run before the main-block test: keypad '/' and Enter share PC scans 53 and 28 with
        // the main block.
        if (scancode is >= ScancodeKeypadDivide and <= ScancodeKeypadPeriod)
        {                                                      // keypad
            return Keypad(scancode, scan, shiftHeld, ctrl, alt, numLock);
        }

        // Gray keys never carry a glyph. Plain Home gives 0x4700; Ctrl+Home gives 0x7700.
        if (scancode is >= ScancodeInsert and <= ScancodeUp)
        {                                                      // Insert/Home/PgUp, Delete/End/PgDn, arrows
            return (ushort)(GrayCode(scancode, ctrl, alt, scan) << 8);
        }

        // PC scans 1 through 53 index both glyph rows, which are 54 characters long.
        if (scan <= 53)
        {                                                      // main block
            return MainBlock(scan, shiftHeld, ctrl, alt, caps);
        }

        if (scan == 57)                                            // Space - Alt-held carries no glyph
        {
            return (ushort)(0x3900 | (alt ? 0 : 0x20));
        }
        return null;
    }

    private static ushort MainBlock(byte scan, bool shiftHeld, bool ctrl, bool alt, bool caps)
    {
        char plain = Plain[scan];
        bool letter = plain is >= 'a' and <= 'z';
        // Caps Lock inverts Shift for letters only: Caps+Shift+A gives 'a', and Caps+Shift+1 still
        // gives '!'.
        byte glyph = (byte)((letter ? shiftHeld ^ caps : shiftHeld) ? Shifted[scan] : Plain[scan]);
        // Alt outranks Control and Shift. Alt+1 gives 0x7800, and Alt+A gives 0x1E00.
        if (alt)
        {
            // Alt-held digits, '-' and '=' (scan 2-13) move their scan up by
            // 0x76; every other Alt-held key keeps its scan. No glyph either way.
            return (ushort)((scan is >= 2 and <= 13 ? scan + 0x76u : scan) << 8);
        }
        if (ctrl)
        {
            // Letters ignore Shift under Control: Ctrl+C and Ctrl+Shift+C both give 0x2E03.
            if (letter)
            {
                glyph = (byte)(Plain[scan] - 'a' + 1);         // Ctrl-A..Ctrl-Z -> 1..26
            }
            else
            {
                switch (scan)
                {
                    case 26: glyph = 27; break;                 // [
                    case 43: glyph = 28; break;                 // \
                    case 27: glyph = 29; break;                 // ]
                    case  7: glyph = 30; break;                 // 6
                    case 12: glyph = 31; break;                 // -
                    case  3: glyph = 0;  break;                 // 2
                    case 14: glyph = 127; break;                // Backspace
                    case 28: glyph = 10; break;                 // Return
                    case 15: return 0x9400;                     // Tab
                    default: break;                             // everything else keeps its glyph
                }
            }
        }
        else if (scan == 15 & shiftHeld)
        {
            return 0x0F00;                                       // Shifted Tab
        }
        // For example, plain 'a' is scan 0x1E with glyph 0x61, giving 0x1E61.
        return (ushort)((scan << 8) | glyph);
    }

    /// <summary>
    /// The tables are indexed by the gray key's SDL scancode, so sdl must lie between
    /// ScancodeInsert and ScancodeUp.
    /// </summary>
    private static int GrayCode(int sdl, bool ctrl, bool alt, byte plain) =>
        alt ? GrayAltCodes[sdl - ScancodeInsert] : ctrl ? GrayControlCodes[sdl - ScancodeInsert] : plain;

    private static ushort? Keypad(int sdl, byte scan, bool shiftHeld, bool ctrl, bool alt, bool numLock)
    {
        // The operator keys and Enter ignore Num Lock and Shift. They give the same words as their
        // main-block twins, so keypad Enter reads as Return, 0x1C0D.
        switch (sdl)
        {
            case ScancodeKeypadDivide:
                return (ushort)(0x3500 | (alt ? 0 : 0x2F));
            case ScancodeKeypadMultiply:
                return (ushort)(0x3700 | (alt ? 0 : 0x2A));
            case ScancodeKeypadMinus:
                return (ushort)(0x4A00 | (alt ? 0 : 0x2D));
            case ScancodeKeypadPlus:
                return (ushort)(0x4E00 | (alt ? 0 : 0x2B));
            case ScancodeKeypadEnter:
                return (ushort)(0x1C00 | (alt ? 0 : ctrl ? 0x0A : 0x0D));   // Ctrl-Enter gives a line feed
            default:
                break;
        }

        // Num Lock and Shift cancel each other: exactly one of them gives the
        // digit / period word, otherwise the key acts as its gray
        // navigation counterpart.
        if (numLock != shiftHeld && !alt && !ctrl)
        {
            char ascii = sdl switch
            {
                ScancodeKeypadPeriod => '.',
                ScancodeKeypad0 => '0',
                _ => (char)('1' + (sdl - ScancodeKeypad1)),
            };
            return (ushort)((scan << 8) | ascii);
        }

        // These are SDL scancodes of the gray keys, used only to pick Control and Alt codes. Plain
        // keys keep the keypad's own PC scan, so KP 7 without Num Lock gives 0x4700, the same word
        // as gray Home.
        int gray = sdl switch
        {
            ScancodeKeypad1 => 77,                             // 1 - End
            ScancodeKeypad1 + 1 => 81,                         // 2 - Down
            ScancodeKeypad1 + 2 => 78,                         // 3 - Page Down
            ScancodeKeypad1 + 3 => 80,                         // 4 - Left
            ScancodeKeypad1 + 5 => 79,                         // 6 - Right
            ScancodeKeypad1 + 6 => 74,                         // 7 - Home
            ScancodeKeypad1 + 7 => ScancodeUp,                 // 8 - Up
            ScancodeKeypad1 + 8 => 75,                         // 9 - Page Up
            ScancodeKeypad0 => ScancodeInsert,                 // 0 - Insert
            ScancodeKeypadPeriod => 76,                        // . - Delete
            _ => 0,
        };
        if (gray == 0)
        {
            // This applies with any modifier: KP 5 always gives 0x4C00.
            return (ushort)(scan << 8);                        // 5 has no navigation counterpart
        }
        return (ushort)(GrayCode(gray, ctrl, alt, scan) << 8);
    }

    // Control-held and Alt-held codes of the gray navigation keys, indexed by
    // `sdl - ScancodeInsert` (Insert, Home, PgUp, Delete, End, PgDn, Right,
    // Left, Down, Up).
    private static readonly int[] GrayControlCodes = { 0x92, 0x77, 0x84, 0x93, 0x75, 0x76, 0x74, 0x73, 0x91, 0x8D };
    /// <summary>
    /// Both tables need exactly ten entries, in SDL scancode order from Insert to Up.
    /// </summary>
    private static readonly int[] GrayAltCodes = { 0xA2, 0x97, 0x99, 0xA3, 0x9F, 0xA1, 0x9D, 0x9B, 0xA0, 0x98 };

    // SDL scancode -> PC set-1 make code, indexed by `sdl - ScancodeFirst`
    // (0 = no source key).
    private static readonly byte[] PcScan = BuildPcScan();

    private static byte[] BuildPcScan()
    {
        // 97 entries span SDL scancodes 4 through 100. A Set outside that range throws.
        byte[] map = new byte[97];
        void Set(int sdl, int pc) => map[sdl - ScancodeFirst] = (byte)pc;

        // PC set-1 make codes for A to Z, in SDL's alphabetical scancode order. A is 30 and B is
        // 48.
        int[] letter = { 30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44 };
        for (int i = 0; i < 26; i++)
        {
            Set(ScancodeFirst + i, letter[i]);              // A-Z
        }
        // SDL scancodes 30 to 38 are the digits 1 to 9, which become PC 2 to 10. Digit 0 follows
        // separately as 11.
        for (int i = 0; i < 9; i++)
        {
            Set(30 + i, 2 + i);                              // 1-9
        }
        Set(39, 11); Set(40, 28); Set(41, 1); Set(42, 14); Set(43, 15);   // 0 Return Esc Back Tab
        Set(44, 57);                                        // Space
        // SDL scancodes 49 and 50 both map to PC 43, so both type '\'.
        Set(45, 12); Set(46, 13); Set(47, 26); Set(48, 27); Set(49, 43); Set(50, 43);  // - = [ ] \ #
        Set(51, 39); Set(52, 40); Set(53, 41);              // ; ' `
        Set(54, 51); Set(55, 52); Set(56, 53);              // , . /
        for (int i = 0; i < 10; i++)
        {
            Set(ScancodeF1 + i, 59 + i);                        // F1-F10
        }
        Set(68, 87); Set(ScancodeF12, 88); Set(ScancodeInsert, 82);   // F11 F12 Insert
        Set(74, 71); Set(75, 73); Set(76, 83);                              // Home PgUp Del
        Set(77, 79); Set(78, 81); Set(79, 77); Set(80, 75); Set(81, 80); Set(ScancodeUp, 72);   // End PgDn Right Left Down Up
        Set(ScancodeKeypadDivide, 53); Set(ScancodeKeypadMultiply, 55); Set(ScancodeKeypadMinus, 74); Set(ScancodeKeypadPlus, 78);   // KP/ *-+
        Set(ScancodeKeypadEnter, 28);                       // KP Enter
        // Keypad 1 to 9 in SDL order. Each takes the PC scan of its navigation key, with KP 1
        // taking End (79).
        int[] keypad = { 79, 80, 81, 75, 76, 77, 71, 72, 73 };
        for (int i = 0; i < 9; i++)
        {
            Set(ScancodeKeypad1 + i, keypad[i]);            // KP 1-9
        }
        Set(ScancodeKeypad0, 82); Set(ScancodeKeypadPeriod, 83);                // KP 0 .
        Set(100, 86);                                       // non-US backslash
        return map;
    }
}
