using DarkSun.Content.Gff;
using DarkSun.Core.Characters;
using DarkSun.Core.Frontend;
using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;
using CharacterRoster = DarkSun.Core.Characters.CharacterRoster;

namespace DarkSun.Persistence;

/// <summary>
/// The <see cref="ICreationServices"/> the party screens act through after character creation.
/// Every rule is composed from the game's own parts; what remains here is the two screens,
/// which the <b>View</b> drives.
/// </summary>
public sealed class PartyCharacters : ICreationServices
{
    private readonly GameWorld _world;
    private readonly GffArchive? _resource;

    /// <summary>
    /// The slot the party editor is working: the one the character list opened it on. The
    /// starting equipment pass is told which slot this is.
    /// </summary>
    private readonly Func<int> _editSlot;

    public PartyCharacters(GameWorld world, CreationTables tables, SavedCharacterFile characters,
        GffArchive? resource = null, Func<int>? editSlot = null)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        Tables = tables ?? throw new ArgumentNullException(nameof(tables));
        File = characters ?? throw new ArgumentNullException(nameof(characters));
        _resource = resource;
        // With no editor slot supplied, the starting equipment pass is told slot -1.
        _editSlot = editSlot ?? (() => -1);
        Rules = new CharacterRules(world, tables);
        // The spell chunks are read and written through the character file.
        SpellChunks = new(world, characters);
        Export = new(world, characters, characters, SpellChunks);
        Placement = new(world);
        // The instantiator is fetched from the world's item trade on every call, not here, so
        // ActorCreationServices.Attach may run after this constructor. Only an actual item
        // instantiation without it throws.
        var starting = new StartingEquipment(world, tables, (handle, template, priority) =>
            (world.ItemTrade.Instantiate
                ?? throw new InvalidOperationException(
                    "The world's item trade has no instantiator (ActorCreationServices.Attach)."))
                (handle, template, priority));
        Equipment = new(world, starting);
        // Construction order matters here: Rules, the spell list and Equipment must exist before
        // the class adder that takes them, and SpellChunks before Export.
        ClassAdder = new(Rules, world.Spells, Equipment);
        ClassRules = new(Rules, tables);
    }

    public CreationTables Tables { get; }
    public SavedCharacterFile File { get; }
    public CharacterRules Rules { get; }
    public CharacterExport Export { get; }
    public SlotSpellChunks SpellChunks { get; }
    public MemberPlacement Placement { get; }
    public StartingEquipmentPass Equipment { get; }
    public PartyClassAdder ClassAdder { get; }
    public PartyClassRules ClassRules { get; }

    public bool RosterComplete()
    {
        // The character file stays open only for the roster check and is closed even when the
        // check throws.
        File.Open();
        try { return CharacterRoster.IsComplete(this); }
        finally { File.Close(); }
    }

    /// <summary>
    /// Null when the chunk holds no id.
    /// </summary>
    public int? SavedCharacterId(int chunk) => File.ReadId(chunk) is { } id ? id : null;

    public string? NameText(int id)
    {
        // Null without a resource archive. A TEXT chunk is decoded as Latin-1, one byte per
        // character.
        var bytes = _resource?.ReadChunk(GffTag.Parse("TEXT"), id);
        return bytes is null ? null : System.Text.Encoding.Latin1.GetString(bytes);
    }

    public Func<int, bool>? SpellScreen { get; set; }
    public Func<int, bool>? EffectScreen { get; set; }

    /// <summary>
    /// False when no screen has been attached.
    /// </summary>
    public bool OpenSpells(int slot) => SpellScreen?.Invoke(slot) ?? false;
    public bool OpenEffects(int slot) => EffectScreen?.Invoke(slot) ?? false;

    public void ForgetPower(int slot, int power) => _world.Spells.ForgetPower(slot, power);
    public void LearnPower(int slot, int power) => _world.Spells.LearnPower(slot, power);
    public void SetUpSpellLists(int slot, int preserverLevel, int priestClass, bool arcane, bool divine)
        => _world.Spells.SetUpSpellLists(slot, preserverLevel, priestClass, arcane, divine);

    /// <summary>
    /// The starting equipment for <paramref name="slot"/>, run against the slot the party editor
    /// is working.
    /// </summary>
    public void GiveStartingEquipment(int slot) => Equipment.Run(slot, _editSlot());
    public void ExportCharacter(int slot) => Export.Export(slot);
    public void PlaceMember(int slot) => Placement.Place(slot);
}
