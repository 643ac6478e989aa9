/*
 * Draws a combo-style date picker with Unity's immediate-mode GUI: a button that opens a month
 * calendar popup, plus a clear button. The constructors set the shown month to its first day and
 * build the cell lists with CreateCalendar. The arrow buttons move that month and rebuild the
 * lists. Show must be called on every GUI pass. It draws the controls, records a picked day and
 * returns the selected date, or DateTime.MinValue when none is chosen. While the popup is open,
 * Show turns GUI.enabled and the MainGUI enabled flag off, so controls drawn after it are
 * inactive.
 */
using UnityEngine; 
using System; 
using System.Collections.Generic; 
using System.Globalization; 


public class DatePicker
{ 
    /// <summary>
    /// When true, the next Show call closes the popup and clears this flag.
    /// </summary>
    private System.Boolean m_bForceToUnshow; 
    private System.Boolean m_bIsComboButtonClicked; 
    private System.Boolean m_bDone; 
     
    private UnityEngine.Rect m_rectButton; 
    /// <summary>
    /// Parallel to m_lDaysGUIContent: entry i is the date of grid cell i, and the leading cells
    /// hold dates from the previous month.
    /// </summary>
    private List<System.DateTime> m_lDays = new List<DateTime>(); 
    /// <summary>
    /// Cell labels for the selection grid; the leading cells have empty text, so only days of the
    /// shown month carry numbers.
    /// </summary>
    private List<UnityEngine.GUIContent> m_lDaysGUIContent = new List<GUIContent>(); 
    private UnityEngine.GUIContent m_gcButtonContent; 
    private UnityEngine.GUIStyle m_gsButtonStyle; 
    private UnityEngine.GUIStyle m_gsBoxStyle; 
    private UnityEngine.GUIStyle m_gsListStyle; 
    private UnityEngine.GUIStyle m_gsHeaderStyle; 
    /// <summary>
    /// Grid index of the picked day in the month where it was picked; -1 means no date is selected.
    /// </summary>
    private Int32 m_iSelectedItemIndex = -1; 
     
    private GregorianCalendar m_GregoerianCalendar = new System.Globalization.GregorianCalendar(); 
    private DateTime m_dtSelectedDate; 
    private DateTime m_dtStartDate; 
    private DateTime m_dtEndDate; 
    /// <summary>
    /// First day of the month on display; every assignment in this class keeps the day at 1, and
    /// CreateCalendar relies on that.
    /// </summary>
    private DateTime m_dtCurrentDate; 
    /// <summary>
    /// Built with the parameterless constructor, so month names come from the invariant culture
    /// rather than the user's locale.
    /// </summary>
    private DateTimeFormatInfo m_dtFormatInfo = new System.Globalization.DateTimeFormatInfo(); 
     
    public DatePicker(Int32 year, Int32 month, UnityEngine.Rect rect, UnityEngine.GUIContent buttonContent, 
                      UnityEngine.GUIStyle buttonStyle, UnityEngine.GUIStyle boxStyle, UnityEngine.GUIStyle listStyle, 
                      UnityEngine.GUIStyle headerStyle) 
    { 
        this.m_rectButton        = rect; 
        this.m_gcButtonContent   = buttonContent; 
        this.m_gsButtonStyle     = buttonStyle; 
        this.m_gsBoxStyle        = boxStyle; 
        this.m_gsListStyle       = listStyle; 
        this.m_gsHeaderStyle     = headerStyle; 
        this.m_dtCurrentDate     = new System.DateTime(year, month, 1); 
        this.CreateCalendar(); 
    } 
     
    public DatePicker(DateTime date, UnityEngine.Rect rect, UnityEngine.GUIContent buttonContent, 
                      UnityEngine.GUIStyle buttonStyle, UnityEngine.GUIStyle boxStyle, UnityEngine.GUIStyle listStyle, 
                      UnityEngine.GUIStyle headerStyle) 
    { 
        this.m_rectButton        = rect; 
        this.m_gcButtonContent   = buttonContent; 
        this.m_gsButtonStyle     = buttonStyle; 
        this.m_gsBoxStyle        = boxStyle; 
        this.m_gsListStyle       = listStyle; 
        this.m_gsHeaderStyle     = headerStyle; 
        // Only the year and month of the given date are kept; no day is preselected.
        this.m_dtCurrentDate     = new System.DateTime(date.Year, date.Month, 1); 
                 
        this.CreateCalendar(); 
    } 
     
    /// <summary>
    /// Rebuilds the cells for the shown month: blank cells up to its weekday, then one numbered
    /// cell per day. The grid has seven columns starting at Sunday, so a month whose first day is a
    /// Wednesday gets three blank cells, and day 1 lands in column 3.
    /// </summary>
    public void CreateCalendar() 
    { 
        this.m_lDays.Clear(); 
        this.m_lDaysGUIContent.Clear(); 

        // Since the current date is always day 1, this reduces to DayOfWeek with Sunday as 0: for
        // a Wednesday it is 3 + 1 - 1 = 3.
        Int32 iDayOffsetOfDayInWeek = (Int32)this.m_dtCurrentDate.DayOfWeek + 1 - this.m_GregoerianCalendar.GetDayOfMonth(this.m_dtCurrentDate); 
        Int32 iDaysOfMonth = this.m_GregoerianCalendar.GetDaysInMonth(this.m_GregoerianCalendar.GetYear(this.m_dtCurrentDate), this.m_GregoerianCalendar.GetMonth(this.m_dtCurrentDate)); 
         
        Int32 iPrevMonth = this.m_dtCurrentDate.Month - 1; 
        Int32 iPrevMonthYear = this.m_dtCurrentDate.Year; 
        if(iPrevMonth == 0) 
        { 
            iPrevMonth = 12; 
            iPrevMonthYear -= 1; 
        } 
         
        Int32 iNextMonth = this.m_dtCurrentDate.Month + 1; 
        Int32 iNextMonthYear = this.m_dtCurrentDate.Year; 
        if(iNextMonth == 13) 
        { 
            iNextMonth = 1; 
            iNextMonthYear += 1; 
        } 
         
        Int32 iTotalDaysOfPrevMonth = System.DateTime.DaysInMonth(iPrevMonthYear, iPrevMonth); 
         
        // In the Wednesday case the leading cells get the dates 3, 2 and 1 days before day 1,
        // which keeps m_lDays aligned index for index with the labels.
        for(Int32 i = 0; i < iDayOffsetOfDayInWeek; ++i) 
        { 
            Int32 iNegRelativeOffset = (iDayOffsetOfDayInWeek - i) * -1; 
            DateTime dtPrevMonthDate = this.m_dtCurrentDate.AddDays(iNegRelativeOffset); 
            this.m_lDays.Add(dtPrevMonthDate); 
            this.m_lDaysGUIContent.Add(new GUIContent(string.Empty)); 
        } 
         
        // Cell i holds day i - offset + 1; with offset 3 and a 30-day month, cells 3 to 32 hold
        // days 1 to 30.
        for(int i = iDayOffsetOfDayInWeek; i < iDayOffsetOfDayInWeek + iDaysOfMonth; ++i) 
        { 
            Int32 iDay = i - iDayOffsetOfDayInWeek + 1; 
            this.m_lDays.Add(new System.DateTime(this.m_dtCurrentDate.Year, this.m_dtCurrentDate.Month, iDay)); 
            this.m_lDaysGUIContent.Add(new GUIContent(iDay.ToString())); 
        } 
    } 
     
    private void NextMonth() 
    { 
        this.m_dtCurrentDate = this.m_dtCurrentDate.AddMonths(1); 
        this.CreateCalendar(); 
    } 
     
    private void PrevMonth() 
    { 
        this.m_dtCurrentDate = this.m_dtCurrentDate.AddMonths(-1); 
        this.CreateCalendar(); 
    } 
     
    /// <summary>
    /// Unless the socket connection is lost, a false argument re-enables the GUI before drawing, so
    /// the picker's own buttons respond.
    /// </summary>
    public System.DateTime Show(System.Boolean enabled) 
    { 
        if (!MainGUI.m_bSocketIOConnectionLost && !enabled) 
        { 
            MainGUI.m_bGuiEnabled=true; 
            GUI.enabled = true; 
        } 

              
        if(this.m_bForceToUnshow) 
        { 
            this.m_bForceToUnshow = false; 
            this.m_bIsComboButtonClicked = false; 
        } 
         
        // Set by any action that should close the popup at the end of this pass: closing via the
        // combo button, clearing, or picking a day.
        Boolean bForceToSelect = false; 
        if(GUI.Button(this.m_rectButton, this.m_gcButtonContent, this.m_gsButtonStyle))       
        { 
            this.m_bIsComboButtonClicked = !this.m_bIsComboButtonClicked; 
            bForceToSelect = !this.m_bIsComboButtonClicked; 
        } 

        // Clear button, square with the main button's height and placed 10 units to its right; it
        // closes the popup and resets the label to Date through SelectedItemIndex.
        if(GUI.Button(new Rect(this.m_rectButton.x + this.m_rectButton.width + 10f, this.m_rectButton.y, this.m_rectButton.height, this.m_rectButton.height), "X", this.m_gsButtonStyle)) 
        { 
          this.m_bIsComboButtonClicked = false; 
          bForceToSelect = true; 
          this.SelectedItemIndex = -1; 
        } 
         
        if(this.m_bIsComboButtonClicked == true) 
        { 
            // The popup is right-aligned with the main button and starts one list-row height below
            // its top; cell 0 always exists because every month has at least 28 days.
            Single sY = this.m_rectButton.y + this.m_gsListStyle.CalcHeight(this.m_lDaysGUIContent[0], 1.0f); 
            Single sX = this.m_rectButton.x + this.m_rectButton.width - 560f; 
            Rect calendarRect     = new Rect(sX, sY,560f,(MainGUI.m_bUse16_10 ? 600f : 680f)); 
            // The box is 110 taller than the grid area because the grid is later moved below the
            // 70-high month header and the 40-high weekday row.
            Rect calendarBoxRect  = new Rect(sX, sY,560f,(MainGUI.m_bUse16_10 ? 710f : 790f)); 
             
            GUI.Box(calendarBoxRect, string.Empty, this.m_gsBoxStyle); 
             
            // The month arrows are handled before the grid is drawn, so a click shows the new
            // month in this same pass.
            if(GUI.Button(new Rect(sX, sY, 70f, 70f), "<", this.m_gsButtonStyle)) 
            { 
                this.PrevMonth(); 
            } 
            GUI.Label(new Rect(sX + 70f, sY, 420f, 70f), this.m_dtFormatInfo.GetMonthName(this.m_dtCurrentDate.Month) + " " + this.m_dtCurrentDate.Year, this.m_gsButtonStyle); 
            // Header widths of 70 + 420 + 70 fill the 560-wide popup.
            if(GUI.Button(new Rect(sX + 490f, sY, 70f, 70f), ">", this.m_gsButtonStyle)) 
            { 
                this.NextMonth(); 
            } 
 
            // Seven 80-wide labels span 560 to match the grid's seven columns, and they start at
            // Sunday to match the blank-cell offset.
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 560f, calendarRect.y + 70f, 80f, 40f), "Sun", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 480f, calendarRect.y + 70f, 80f, 40f), "Mon", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 400f, calendarRect.y + 70f, 80f, 40f), "Tue", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 320f, calendarRect.y + 70f, 80f, 40f), "Wed", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 240f, calendarRect.y + 70f, 80f, 40f), "Thu", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width - 160f, calendarRect.y + 70f, 80f, 40f), "Fri", this.m_gsHeaderStyle); 
            GUI.Label(new Rect(this.m_rectButton.x + this.m_rectButton.width -  80f, calendarRect.y + 70f, 80f, 40f), "Sat", this.m_gsHeaderStyle); 
             
            calendarRect.y += 110f; 
            // The grid marks the selected day only in the month that holds it, so in another month
            // the cell at the same position can be picked.
            Int32 iShownItemIndex = (this.m_iSelectedItemIndex > -1 && this.m_dtSelectedDate.Month == this.m_dtCurrentDate.Month && this.m_dtSelectedDate.Year == this.m_dtCurrentDate.Year) ? this.m_iSelectedItemIndex : -1; 
            Int32 iSelectedItemIndex = GUI.SelectionGrid(calendarRect, iShownItemIndex, this.m_lDaysGUIContent.ToArray(), 7, this.m_gsListStyle); 
            if(iSelectedItemIndex != iShownItemIndex) //Check for changes. 
            { 
                // Clicks on the blank leading cells fall in another month and are ignored, so the
                // popup stays open.
                if(this.m_lDays[iSelectedItemIndex].Month == this.m_dtCurrentDate.Month) 
                { 
                    if(this.m_lDays[iSelectedItemIndex].Year == this.m_dtCurrentDate.Year) 
                    { 
                            bForceToSelect = true; 
                            this.m_iSelectedItemIndex = iSelectedItemIndex; 
                            this.m_dtSelectedDate = this.m_lDays[this.m_iSelectedItemIndex]; 
                            // The button label uses the current culture's short date format.
                            this.m_gcButtonContent.text = this.m_dtSelectedDate.ToShortDateString(); 
                    } 
                } 
            } 
            // Disabling here affects only controls drawn later in this pass, so the picker stays
            // usable while anything drawn after it is blocked.
            MainGUI.m_bGuiEnabled=false; 
            GUI.enabled = false; 
        } 
         
        if(bForceToSelect) 
        { 
            this.m_bIsComboButtonClicked = false; 
        } 
         
        return this.m_iSelectedItemIndex > -1 ? this.m_dtSelectedDate : DateTime.MinValue; 
    } 

    public System.Boolean IsOpened 
    { 
          get { return this.m_bIsComboButtonClicked; } 
    } 

     
    /// <summary>
    /// Setting -1 clears the selection and shows Date; any other value only relabels the button
    /// with the last selected date and does not change that date.
    /// </summary>
    public System.Int32 SelectedItemIndex 
    { 
        get { return this.m_iSelectedItemIndex; } 
        set 
        { 
	        this.m_iSelectedItemIndex = value; 
	        if(this.m_iSelectedItemIndex == -1) 
	        { 
		        this.m_gcButtonContent.text = "Date"; 
	        } else { 
		        this.m_gcButtonContent.text = this.m_dtSelectedDate.ToShortDateString(); 
	        } 
        } 
    } 
     
    /// <summary>
    /// Moves the displayed month to the start date's month but does not rebuild the cell lists;
    /// CreateCalendar must be called afterwards for the grid to match.
    /// </summary>
    public System.DateTime StartDate 
    { 
        get { return this.m_dtStartDate; } 
        set 
        { 
            this.m_dtStartDate   = value; 
            this.m_dtCurrentDate = new System.DateTime(value.Year, value.Month, 1); 
        } 
    } 
     
    public System.DateTime EndDate 
    { 
        get { return this.m_dtEndDate; } 
        set 
        { 
            this.m_dtEndDate = value; 
        } 
    } 
}
