/*
 * Enumerates four recognition routes; Shx is the zero default value.
 */
namespace Pelrenor.Domain;

public enum CadRecognitionRoute
{
    Shx,
    Ocr,
    TextAi,
    VisualAi
}
