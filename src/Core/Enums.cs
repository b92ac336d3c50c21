namespace ValheimPathfinder.Core
{
    /// <summary>The shape of a species' footprint, drawn by ClueShapes.Footprint.</summary>
    internal enum PrintShape { Hoof, Trotter, Paw, Pad, Bird, Claw }

    /// <summary>What a species eats: picks its droppings and its bait list.</summary>
    internal enum Diet { Herbivore, Omnivore, Carnivore, Bird }

    /// <summary>The daily routine a species keeps; None leaves the game's own wandering.</summary>
    internal enum RoutineKind { None, Grazer, Rooter }

    /// <summary>The trap size class a creature falls in; None for creatures no trap catches.</summary>
    internal enum TrapSize { None, Small, Medium, Large }
}

namespace ValheimPathfinder.Hunting
{
    /// <summary>The three kinds of clue; the names are matched by pf_drop.</summary>
    internal enum ClueKind { Fur, Scat, Footprint }
}

namespace ValheimPathfinder.Roaming
{
    /// <summary>A point of interest in an animal's day.</summary>
    internal enum Poi { None, Water, Meadow, Forest, Bed }
}
