using DarkSun.Presentation;

namespace DarkSun.Host.Sdl;

/// <summary>What a movie player needs of the window.</summary>
internal interface IMovieShell
{
    double Now { get; }

    void Idle();
    void Show(IndexedCanvas page);
    MovieEvents Pump();
}
