using System.Buffers.Binary;
using DarkSun.Content;
using DarkSun.Content.Gff;
using DarkSun.Content.Scripting;
using DarkSun.Content.World;
using DarkSun.Core.Scripting;
using DarkSun.Core.World;
using DarkSun.Core.World.PartyScreens;
using DarkSun.Core.World.Time;
using DarkSun.Persistence;
using DarkSun.Presentation.Gui;

namespace DarkSun.Tests;

/// <summary>The world's scenarios: the party leader walking, a second region, a timed effect and a
/// script.</summary>
public sealed partial class TestGame
{
    /// <summary>The walk animation (SCMD chunk in SEGOBJEX.GFF): a party member's template and
    /// animation are its combatant record's word 24 (here 0) plus 300.</summary>
    public const int WalkAnimation = 300;

    /// <summary>
    /// Makes the party leader able to walk: its order slot heads the active order list (block 11),
    /// and <see cref="WalkAnimation"/>'s header sends each walking direction to four
    /// commands of 4 pixels each (the last one ends the run) and every other entry to a still
    /// command 0.
    /// </summary>
    public void ReadyToWalk()
    {
        var animation = new byte[72 + 8 * 33];
        for (int direction = 0; direction < 8; direction++)
        {
            int first = 1 + 4 * direction;
            BinaryPrimitives.WriteUInt16LittleEndian(animation.AsSpan(2 * NoncombatWalk.WalkEntry[direction]), (ushort)first);
            for (int step = 0; step < 4; step++)
            {
                var command = animation.AsSpan(72 + 8 * (first + step), 8);
                command[2] = (byte)(step == 3 ? 2 : 0);
                command[3] = (byte)(4 * NoncombatWalk.StepX[direction]);
                command[4] = (byte)(4 * NoncombatWalk.StepY[direction]);
            }
        }
        animation[72 + 2] = 2;
        AddChunks("SEGOBJEX.GFF", ("SCMD", WalkAnimation, animation));
        EditSave(blocks =>
        {
            blocks[11] = new byte[2];
            blocks[SavedWorld.Orders].AsSpan(0, 17).Clear();
        });
    }

    /// <summary>Sets a flag of tile (<paramref name="x"/>, <paramref name="y"/>) in the test region's
    /// map (RMAP, a byte per cell, row by row): 64 refuses a walk order, 128 blocks sight.</summary>
    public void FlagTile(int x, int y, byte flag = 0x40)
    {
        var file = GameFiles.RegionFileName(Region);
        var grid = GffArchive.Parse(File.ReadAllBytes(Path.Combine(Folder, file))).ReadChunk(RegionMap.GridType, Region)!;
        grid[y * 128 + x] |= flag;
        AddChunks(file, ("RMAP", Region, grid));
    }

    /// <summary>The second region <see cref="AddRegion"/> writes.</summary>
    public const int OtherRegion = 5;

    /// <summary>Adds the region archive RGN{<see cref="OtherRegion"/>}.GFF, the test region's
    /// chunks under the new number, its palette to GPLDATA.GFF, and the window of the busy line
    /// the journey shows. The object layout gains the combatant's character reference (field 1,
    /// word 4, a traversal edge), so the party's object graphs carry their characters across.</summary>
    public void AddRegion()
    {
        var archive = GffArchive.Parse(File.ReadAllBytes(Path.Combine(Folder, GameFiles.RegionFileName(Region))));
        var copy = new GffBuilder();
        foreach (var type in archive.Types)
            foreach (var chunk in archive.Chunks(type.Tag))
                copy.Add(chunk.Type, chunk.Id == Region ? OtherRegion : chunk.Id, archive.Read(chunk));
        Write(GameFiles.RegionFileName(OtherRegion), copy);
        AddChunks("GPLDATA.GFF", ("PAL ", OtherRegion, PaletteBytes()));
        AddWindow(BusyLine.Template, 188, 20);
        EditLayout(layout =>
        {
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(2 * (99 + 1)), 4);
            layout[990 + 1] = 4;
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(1099 + 2 * 17), 1);
        });
    }

    /// <summary>
    /// Rewrites <see cref="SaveName"/> with one effect of <paramref name="kind"/> (serial 1) on the
    /// party member, whose expiry (a queue-0 event of kind 7) falls due at game minute
    /// <paramref name="due"/>; the game's time starts at 0.
    /// </summary>
    public void AddTimedEffect(EffectKind kind, int due) => EditSave(blocks =>
    {
        var effects = new byte[EffectTable.BlockSize];
        effects[6] = (byte)kind;
        effects[7] = 1;
        blocks[SavedWorld.EffectList] = effects;
        blocks[SavedWorld.EffectCount] = [1, 0];
        // The two timed-event queues (blocks 26 and 27, rows of due, kind and payload: owner 0,
        // serial 1) and their counts (block 28).
        var queue = new byte[1700];
        BinaryPrimitives.WriteInt32LittleEndian(queue, due);
        queue[4] = TimedEventQueue.KindRemoveSerial;
        queue[7] = 1;
        blocks[26] = queue;
        blocks[27] = new byte[850];
        blocks[28] = [1, 0, 0, 0];
    });

    /// <summary>The creature <see cref="AddSpeaker"/> places: its handle, its id (field 72, the key
    /// of its talk trigger), its bitmap and the script its talk runs.</summary>
    public const int Speaker = 6, SpeakerId = 77, SpeakerBitmap = 40, SpeakerScript = 9;

    /// <summary>
    /// Rewrites <see cref="SaveName"/> with <see cref="Speaker"/> (catalog entry, combatant record 1,
    /// visible record 1, an empty order), a creature with a 16×16 bitmap standing at tile
    /// (<paramref name="tileX"/>, <paramref name="tileY"/>), and one trigger of
    /// <paramref name="list"/> (talk unless given) on its id that runs GPL script
    /// <see cref="SpeakerScript"/>; adds <paramref name="script"/> to GPLDATA.GFF, the bitmap to
    /// SEGOBJEX.GFF, field 72 (word 6 of a combatant) to the object layout, and the script's text
    /// and menu windows to RESOURCE.GFF.
    /// </summary>
    public void AddSpeaker(byte[] script, TriggerList list = TriggerList.Talk, int tileX = 14, int tileY = 7)
    {
        AddChunks("GPLDATA.GFF", ("GPL ", SpeakerScript, script));
        AddChunks("SEGOBJEX.GFF", ("BMP ", SpeakerBitmap, TileImage(Colour(1))));
        AddWindow(GuiTextWindow.TextTemplate, 320, 60, ("EBOX", GuiTextWindow.TextBox, 8, 8, 300, 40));
        AddWindow(GuiTextWindow.MenuTemplate, 320, 60, [.. Enumerable.Range(0, 6)
            .Select(slot => ("BUTN", GuiTextWindow.FirstItem + slot, 8, 14 + 7 * slot, 300, 7))]);
        EditLayout(layout =>
        {
            BinaryPrimitives.WriteInt16LittleEndian(layout.AsSpan(2 * (99 + 72)), 6);
            layout[990 + 72] = 19;
        });
        EditSave(blocks =>
        {
            ushort x = (ushort)(tileX * 16 + 8), y = (ushort)(tileY * 16 + 8);
            byte[] visible = [.. blocks[SaveBlocks.VisibleObjects], 0, 0, 0, 0, 0, 0x08, Speaker, 0];
            BinaryPrimitives.WriteUInt16LittleEndian(visible.AsSpan(8), x);
            BinaryPrimitives.WriteUInt16LittleEndian(visible.AsSpan(10), y);
            blocks[SaveBlocks.VisibleObjects] = visible;
            var actor = blocks[SavedWorld.Actors].AsSpan(Speaker * 32, 32);
            actor.Clear();
            BinaryPrimitives.WriteInt16LittleEndian(actor[1..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(actor[9..], x);
            BinaryPrimitives.WriteUInt16LittleEndian(actor[11..], y);
            BinaryPrimitives.WriteInt16LittleEndian(actor[24..], SpeakerBitmap);
            blocks[SavedObjects.Catalog][Speaker * 3] = 2;
            blocks[SavedObjects.Catalog][Speaker * 3 + 1] = 1;
            BinaryPrimitives.WriteInt16LittleEndian(blocks[SavedObjects.Combatants].AsSpan(58 + 6), SpeakerId);
            // Its order slot empty, as the engine clears one (kind 0, unlinked).
            blocks[SavedWorld.Orders].AsSpan(Speaker * OrderTable.RecordSize, OrderTable.RecordSize - 2).Clear();
            // The trigger pool (block 37): node 0 the trigger (entry 0, chunk, key, kept when the scene
            // opens, last of its list), nodes 1 to 199 the free chain.
            var pool = new byte[200 * TriggerTable.NodeSize];
            for (int node = 0; node < 200; node++)
                BinaryPrimitives.WriteInt16LittleEndian(pool.AsSpan(node * TriggerTable.NodeSize + 11),
                    (short)(node is 0 or 199 ? -1 : node + 1));
            BinaryPrimitives.WriteInt16LittleEndian(pool.AsSpan(2), SpeakerScript);
            BinaryPrimitives.WriteInt16LittleEndian(pool.AsSpan(4), SpeakerId);
            pool[6] = 1;
            blocks[37] = pool;
            // The free chain's head (block 50), then the list heads in the lists' order from block 51.
            blocks[50] = [1, 0];
            blocks[51 + Array.IndexOf(Enum.GetValues<TriggerList>(), list)] = [0, 0];
        });
    }

    /// <summary>Rewrites the object layout (GPLX 1 of GPLDATA.GFF).</summary>
    private void EditLayout(Action<byte[]> edit)
    {
        var layout = GffArchive.Parse(File.ReadAllBytes(Path.Combine(Folder, "GPLDATA.GFF")))
            .ReadChunk(ScriptLibrary.ExtraType, 1)!;
        edit(layout);
        AddChunks("GPLDATA.GFF", ("GPLX", 1, layout));
    }

    /// <summary>Adds (or replaces) chunks of one of the game's archives.</summary>
    private void AddChunks(string file, params (string Tag, int Id, byte[] Bytes)[] chunks)
    {
        var path = Path.Combine(Folder, file);
        var archive = GffArchive.Parse(File.ReadAllBytes(path));
        var copy = new GffBuilder();
        foreach (var type in archive.Types)
            foreach (var chunk in archive.Chunks(type.Tag))
                if (!chunks.Any(c => GffTag.Parse(c.Tag) == chunk.Type && c.Id == chunk.Id))
                    copy.Add(chunk.Type, chunk.Id, archive.Read(chunk));
        foreach (var (tag, id, bytes) in chunks)
            copy.Add(GffTag.Parse(tag), id, bytes);
        File.WriteAllBytes(path, copy.Build().ToBytes());
    }

    /// <summary>Rewrites bank 0 of <see cref="SaveName"/>.</summary>
    private void EditSave(Action<Dictionary<int, byte[]>> edit)
    {
        var save = SaveGame.Read(GffArchive.Parse(File.ReadAllBytes(SavePath)));
        var blocks = save.Banks[0].Blocks.ToDictionary(pair => pair.Key, pair => (byte[])pair.Value.Clone());
        edit(blocks);
        File.WriteAllBytes(SavePath, save.WithBank(new SaveBank(0, blocks)).ToArchive().ToBytes());
    }
}
