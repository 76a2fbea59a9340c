/*
 * Tools the user can pick: smart tool, brush, move, label picker, zoom and eraser.
 */
namespace Oblevan
{
    public enum InteractionType
    {
        SmartTool = 0,
        Brush,
        Move,
        LabelPicker,
        Zoom,
        Eraser
    }
}
