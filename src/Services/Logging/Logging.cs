// Espacio de nombres del registro del programa que PlayerWindow importa; no usa ningún tipo de él.
namespace EvreRia.Services.Logging { }
