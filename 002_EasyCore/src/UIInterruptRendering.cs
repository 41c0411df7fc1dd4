/*
 * Callback type returning whether rendering should be interrupted for the UI.
 */
namespace EasyCore
{ 
    public delegate bool UIInterruptRendering();
}
