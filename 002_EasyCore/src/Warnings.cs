/*
 * Holds up to five active warnings in fixed slots and passes every change on to an optional
 * IWarningUI. AddWarning puts a warning into the slot that already holds its category, or else
 * into the first empty slot, or drops it. Clearing a slot records a dismissal, so the same
 * category and id are refused until the slot's timeout passes on Environment.TickCount.
 * RemoveWarning and ClearWarningSlot share that dismissal path, and RecentlyDismissed removes
 * expired entries as it finds them.
 */
using System;
using System.Collections.Generic;


namespace EasyCore;

public class Warnings
{
    public const uint NoOfSlots = 5;
    
    
    private static Warnings _instance;
    private WarningSlot[] _warningSlots;
    
    
    private List<WarningEntryDismissal> _warningDismissals;
    public static Warnings Instance() {
        if (_instance == null) { _instance = new Warnings(); }
	    
        return _instance;
    }

    public IWarningUI? WarningUI { get; set; }
    

    /// <summary>
    /// Only the first entry that matches both category and id is looked at; if it has expired, it
    /// is removed and false is returned, so the next AddWarning goes through.
    /// </summary>
    public bool RecentlyDismissed(WarningCategory category, int id) {
	    //first check if there is an active entry that covers this warning.
	    for (int i = 0; i < _warningDismissals.Count; i++) {
		    if (_warningDismissals[i].CategoryID == category && _warningDismissals[i].ID == id) {
			    //Found a dismissal entry
			    if (_warningDismissals[i].IgnoreUntil >= Environment.TickCount) {
				    //Entry in dismissal timeout, still active
				    return true;
			    }
			    else {
				    //entry has expired, remove it
				    _warningDismissals.RemoveAt(i);
				    return false;
			    }	
		    }
	    }
	    return false;

    }

    /// <summary>
    /// An existing entry for the same category and id, expired or not, leaves the list unchanged
    /// and keeps its deadline.
    /// </summary>
    public void AddToDismissals(uint slotIndex) {
	    if (!_warningSlots[slotIndex].Empty) {
		    foreach (WarningEntryDismissal dismissal in _warningDismissals) {
			    if (dismissal.CategoryID == _warningSlots[slotIndex].CategoryID 
			       && dismissal.ID == _warningSlots[slotIndex].ID) {
				    return;
			    }
		    }
		    // With a timeout of 1000, a warning cleared at tick 50000 stays suppressed while
		    // TickCount is at most 51000.
		    _warningDismissals.Add(new WarningEntryDismissal(_warningSlots[slotIndex].CategoryID, _warningSlots[slotIndex].ID, Environment.TickCount + _warningSlots[slotIndex].Timeout));
		    
	    }
    }
    private Warnings() {
	    
	    // Every slot starts with UNKNOWN_CATEGORY and id -1, the same values ClearWarningSlot puts
	    // back.
	    _warningSlots = new WarningSlot[NoOfSlots];

	    for (uint i = 0; i < NoOfSlots; i++) {
		    _warningSlots[i].WarningText = null;
		    _warningSlots[i].CategoryID = WarningCategory.UNKNOWN_CATEGORY;
		    _warningSlots[i].ID = -1;
		    _warningSlots[i].Timeout = 0;
	    }
	    
	    _warningDismissals = new List<WarningEntryDismissal>();

    }
    
    /// <summary>
    /// slotIndex is not checked and must be below NoOfSlots; audioFile is handed to the UI as
    /// given, including null.
    /// </summary>
    public void AssignWarningToSlot(uint slotIndex, string warningText, WarningCategory category, int id, int timeout, string? audioFile) {
	    
	    _warningSlots[slotIndex].CategoryID = category;
	    _warningSlots[slotIndex].ID = id;
	    _warningSlots[slotIndex].WarningText = warningText;
	    _warningSlots[slotIndex].Timeout = timeout;

	    if (WarningUI != null) {
		    WarningUI.ShowInteractiveWarning(slotIndex, warningText, audioFile);
	    }
	    
	    
    }

    public void ClearWarningSlot(uint slotIndex) {
	    //might as well keep track of dismissed warnings.
	    if (!_warningSlots[slotIndex].Empty) {
		    AddToDismissals(slotIndex); 
		    
		    // Only category and id are reset; WarningText and Timeout keep their old values.
		    _warningSlots[slotIndex].CategoryID = WarningCategory.UNKNOWN_CATEGORY;
		    _warningSlots[slotIndex].ID = -1;
		    

		    if (WarningUI != null) {
			    WarningUI.HideWarning(slotIndex);
		    }
	    }
	
	    
    }

    public void AddWarning(string warningText, WarningCategory category, int id, int timeout, string? audioFile) {

	    if (!RecentlyDismissed(category, id)) {
		    
		    
		    //Overwrite if a warning of the same category already exists, without replaying the audio
		    
		    uint freeSlot = Warnings.NoOfSlots;
		    // The loop goes on past the first empty slot, so a matching category later in the
		    // array still wins: with slot 0 empty and slot 3 holding this category, slot 3 is
		    // overwritten.
		    for (uint i = 0; i < _warningSlots.Length; i++) {
			    if (_warningSlots[i].CategoryID == category ) {
				    AssignWarningToSlot(i, warningText, category, id, timeout, null);
				    return;
			    }
			    if (freeSlot == Warnings.NoOfSlots && _warningSlots[i].Empty) {
				    freeSlot = i;
			    }

		    }
		    // When all five slots hold other categories, the new warning is dropped and nothing
		    // reports it.
		    if (freeSlot != Warnings.NoOfSlots) {
			    AssignWarningToSlot(freeSlot, warningText, category, id, timeout, audioFile);
		    }
		    
	    }
		  
    }

    

    public void RemoveWarning(WarningCategory category, int id) {
	    for (uint i = 0; i < NoOfSlots; i++) {
		    // Every slot matching both category and id is cleared through ClearWarningSlot, so
		    // each one also records a dismissal.
		    if (!_warningSlots[i].Empty && _warningSlots[i].CategoryID == category && _warningSlots[i].ID == id) {
			    ClearWarningSlot(i);
		    }
	    }
    }

}
