/*
 * Estado de la rampa de FadeSampleProvider.
 */
namespace App2;

internal enum FadeState
{
    Normal,
    FadingIn,
    FadingOut
}
