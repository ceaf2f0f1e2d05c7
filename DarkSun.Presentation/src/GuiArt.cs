/*
 * Loads interface art from the archives on first request and caches each result, including misses,
 * which are stored as null (or bitmap 0 for icons) so a missing chunk is not read again. Windows
 * are read as a header plus fixed 30-byte control records. Controls are read as a size, an icon
 * and a label. For images, each bitmap is decoded once per type and id, and each requested frame
 * is then cached on its own. Item icons go from an object definition to a bitmap number, then to
 * an image cached under the "OBJ" key. Portraits are not cached. The font is read in the
 * constructor, so construction throws when FONT 100 is absent.
 */
using System.Buffers.Binary;
using System.Text;
using DarkSun.Content.Gff;
using DarkSun.Content.Graphics;
using DarkSun.Content.World;

namespace DarkSun.Presentation;

/// <summary>
/// The interface art: windows, controls and bitmaps from the resource
/// archive, portraits from the portrait archive and item icons from the
/// object archives, each read once and cached.
/// </summary>
public sealed class GuiArt
{
	private const int WindowWidth = 190;
	private const int WindowHeight = 192;
	private const int WindowCount = 243;
	private const int WindowFirst = 261;
	private const int Record = 30;
	private const int ControlWidth = 40;
	private const int ControlHeight = 42;
	private const int ControlIcon = 100;
	private const int ControlLabel = 109;
	private const int IconWord = 12;

	private static readonly GffTag WindowType = GffTag.Parse("WIND");

	private readonly GffArchive _resource;
	private readonly GffArchive _gpl;
	private readonly GffArchive[] _objects;
	private readonly Dictionary<int, GuiWindow?> _windows = new();
	private readonly Dictionary<(string, int), GuiControlDef?> _controls = new();
	private readonly Dictionary<(string, int), Bitmap?> _bitmaps = new();
	private readonly Dictionary<(string, int, int), IndexedImage?> _images = new();
	/// <summary>
	/// Maps an external id to its icon bitmap number, with 0 meaning no definition was found.
	/// </summary>
	private readonly Dictionary<int, int> _icons = new();

	private GuiArt(GffArchive resource, GffArchive gpl, GffArchive[] objects)
	{
		_resource = resource;
		_gpl = gpl;
		_objects = objects;
		Font = Font.Read(resource.ReadChunk(Font.FontType, 100)
			?? throw new InvalidDataException("RESOURCE.GFF has no FONT/100."));
	}

	/// <summary>The interface font, FONT 100.</summary>
	public Font Font { get; }

	public GffArchive Resource => _resource;

	/// <summary>
	/// With no object archives passed, params yields an empty array and every ItemIcon call returns
	/// null.
	/// </summary>
	public static GuiArt Load(GffArchive resource, GffArchive gpl, params GffArchive[] objects)
	{
		ArgumentNullException.ThrowIfNull(resource);
		ArgumentNullException.ThrowIfNull(gpl);

		return new GuiArt(resource, gpl, objects);
	}

	public GuiWindow? Window(int id)
	{
		if (!_windows.TryGetValue(id, out GuiWindow? window))
			_windows[id] = window = ReadWindow(id);

		return window;
	}

	private GuiWindow? ReadWindow(int id)
	{
		byte[]? data = _resource.ReadChunk(WindowType, id);
		// The control count sits at 243 and the extra offset byte at 242, so shorter chunks are
		// rejected as having no window.
		if (data is null || data.Length < WindowFirst)
			return null;

		ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(WindowCount));
		// The byte at 242 shifts where the records start: a value of 5 puts the first record at
		// 266.
		int first = WindowFirst + data[242];
		var controls = new List<GuiControl>();
		// Stops at the count or at the first record that would run past the data. With 300 bytes
		// and first = 261, record 0 ends at 291 and is kept, while record 1 would end at 321 and
		// is dropped.
		for (int i = 0; i < count && first + (i + 1) * Record <= data.Length; i++)
		{
			int offset = first + i * Record;
			// Each record holds a four-character tag at +4, an int at +8, and words at +12 and
			// +14.
			controls.Add(new GuiControl(
				Encoding.Latin1.GetString(data, offset + 4, 4),
				BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 8)),
				BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + IconWord)),
				BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 14))));
		}

		return new GuiWindow(id,
			BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(WindowWidth)),
			BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(WindowHeight)),
			controls);
	}

	public GuiControlDef? Control(string tag, int id)
	{
		if (!_controls.TryGetValue((tag, id), out GuiControlDef? control))
		{
			byte[]? data = _resource.ReadChunk(GffTag.Parse(tag), id);
			// 102 bytes is the least that covers the icon word at 100.
			control = data is null || data.Length < 102
				? null
				: new GuiControlDef(tag, id,
					BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ControlWidth)),
					BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ControlHeight)),
					BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ControlIcon)),
					Label(data));
			_controls[(tag, id)] = control;
		}

		return control;
	}

	/// <summary>A length byte and up to 31 printable characters, or empty.</summary>
	private static string Label(byte[] data)
	{
		if (data.Length <= ControlLabel)
			return "";

		byte length = data[ControlLabel];
		// The length byte at 109 must be 1 to 31, and its text from 110 must fit and be printable
		// ASCII 32 to 126; otherwise the label is empty.
		if (length <= 0 || length >= 32 || 110 + length > data.Length
			|| !data.AsSpan(110, length).ToArray().All(c => c >= 32 && c < 127))
			return "";

		return Encoding.Latin1.GetString(data, 110, length);
	}

	public IndexedImage? Image(string type, int id, int frame = 0)
	{
		if (!_images.TryGetValue((type, id, frame), out IndexedImage? image))
		{
			if (!_bitmaps.TryGetValue((type, id), out Bitmap? bitmap))
			{
				byte[]? data = _resource.ReadChunk(GffTag.Parse(type), id);
				// Decoded once and shared by every frame requested for this type and id.
				_bitmaps[(type, id)] = bitmap = data is null ? null : Bitmap.Read(data);
			}

			// A missing bitmap or frame caches null for that frame only.
			_images[(type, id, frame)] = image = bitmap?.Frame(frame)?.ToImage();
		}

		return image;
	}

	public IndexedImage? Portrait(int number)
	{
		byte[]? data = _gpl.ReadChunk(Bitmap.PortraitType, number);
		if (data is null)
			return null;

		// Not cached, so each call reads and decodes the chunk again.
		return Bitmap.Read(data).Frame(0)?.ToImage();
	}

	/// <summary>
	/// An item's icon: the bitmap number in its 16-byte object definition,
	/// then that bitmap's first frame from the object archives.
	/// </summary>
	public IndexedImage? ItemIcon(int externalId)
	{
		if (!_icons.TryGetValue(externalId, out int bitmap))
		{
			bitmap = 0;
			foreach (GffArchive archive in _objects)
			{
				// The absolute id selects the definition, but the cache stays keyed on the signed
				// id.
				byte[]? definition = archive.ReadChunk(ObjectDefinition.DefinitionType, Math.Abs(externalId));
				// Only exact 16-byte definitions count, and the first archive holding one wins.
				if (definition is not null && definition.Length == 16)
				{
					bitmap = BinaryPrimitives.ReadUInt16LittleEndian(definition.AsSpan(IconWord));
					break;
				}
			}

			_icons[externalId] = bitmap;
		}

		if (bitmap == 0)
			return null;

		if (!_images.TryGetValue(("OBJ", bitmap, 0), out IndexedImage? image))
		{
			// The first object archive that has this bitmap supplies it.
			byte[]? data = _objects
				.Select(archive => archive.ReadChunk(Bitmap.BitmapType, bitmap))
				.FirstOrDefault(chunk => chunk is not null);
			_images[("OBJ", bitmap, 0)] = image = data is null ? null : Bitmap.Read(data).Frame(0)?.ToImage();
		}

		return image;
	}
}
