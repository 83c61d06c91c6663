namespace MeldeRen.App.Services;

public sealed partial class TrayIcon
{
    private sealed partial class Renderer
    {
        /// <summary>Pinta con la tabla de colores del tema (claro u oscuro) que estaba vigente al abrir el menú.</summary>
        public Renderer(bool dark) : base(new Colors(dark)) => _dark = dark;
    }
}
