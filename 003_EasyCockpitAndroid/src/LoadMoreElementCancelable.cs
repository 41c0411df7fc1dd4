/*
 * A string row that switches between a normal and a loading caption on each tap. It calls the
 * start action when it enters the loading state and the cancel action when it leaves it.
 */
using System;

namespace EasyCockpitAndroid
{
  public class LoadMoreElementCancelable : StringElement
  {
    public LoadMoreElementCancelable(string normalCaption, string loadingCaption, Action tapped, Action cancelTapped)
      : base(normalCaption, (Action)null)
    {
      _normalCaption = normalCaption;
      _animatingCaption = loadingCaption;
      _startTapped = tapped;
      _cancelTapped = cancelTapped;
      // Assigned after the base constructor, which received no action, so taps are routed to
      // OnClicked.
      _onClick = OnClicked;
    }

    private void OnClicked()
    {
      // The state is flipped before the branch, so the new state picks the action: false to true
      // starts, true to false cancels.
      Animating = !Animating;
      if (Animating)
        _startTapped();
      else
        _cancelTapped();
    }


    public bool Animating
    {
      get
      {
        return _animating;
      }
      set
      {
        _animating = value;
        UpdateCaption();
      }
    }

    private void UpdateCaption()
    {
      Caption = _animating ? _animatingCaption : _normalCaption;
    }

    Action _startTapped;
    Action _cancelTapped;

    private string _normalCaption;
    private string _animatingCaption;
    private bool _animating;
  }
}
