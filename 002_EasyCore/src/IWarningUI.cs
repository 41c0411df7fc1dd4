/*
 * Shows or hides a warning with text and audio in a numbered slot.
 */
namespace EasyCore
{ 
    public interface IWarningUI
    {
        void ShowInteractiveWarning(uint slotIndex, string warningText, string audioFile);
        void HideWarning(uint slotIndex);
    }
}
