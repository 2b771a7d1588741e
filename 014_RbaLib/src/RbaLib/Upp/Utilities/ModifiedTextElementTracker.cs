using System;
using System.Collections;
using System.Collections.Generic;
using MsrLib.Rba;

namespace RbaLib.Upp.Utilities
{
   /// <summary>
  /// Container class used to track the form elements whose prompts have been modified by
  /// the host application. The host application is able to change the prompt text of elements
  /// on the UPP screen. The presence of an element in this collection indicates that the
  /// text has been replaced by the host application and should be reset between transactions
  /// in the corresponding UPP engine.
  /// </summary>
  internal class ModifiedTextElementTracker : IEnumerable<String>
  {
    #region Properties

    /// <summary>
    /// The total number of ids that are contained in the container
    /// </summary>
    public Int32 Count
    {
      get { return _formElements.Count; }
    }

    /// <summary>
    /// A value inidicating whether or not the container has any items
    /// </summary>
    public Boolean Any
    {
      get { return (Count > 0); }
    }
    #endregion

    #region Locals

    // dictionary values are useless, just using for lookup speed
    private readonly Dictionary<String, Int32> _formElements = new Dictionary<String, Int32>();
    /// <summary>
    /// Names here are still tracked but never get a reset parameter.
    /// </summary>
    private readonly Dictionary<String, Int32> _noResetElementNames = new Dictionary<String, Int32>();

    #endregion

    #region Construction/Destruction

    /// <summary>
    /// Creates an instance of the ModifiedTextElementTracker
    /// </summary>
    /// <param name="noResetElementNames">Any elements that do not need to be reset
    /// between transactions should be added here</param>
    internal ModifiedTextElementTracker(params String[] noResetElementNames)
    {
      if (noResetElementNames != null)
      {
        foreach (String elementName in noResetElementNames)
          _noResetElementNames[elementName] = 0;
      }
    }

    #endregion

    #region IEnumerable Members

    /// <summary>
    /// Gets an enumerator that can be used to iterate through all of the elements
    /// being tracker by this instance.
    /// </summary>
    /// <returns>Enumerator used to iterate through the collection</returns>
    public IEnumerator<String> GetEnumerator()
    {
      return _formElements.Keys.GetEnumerator();
    }

    #endregion

    #region Implements IEnumerable

    /// <summary>
    /// Gets an enumerator that can be used to iterate through all of the elements
    /// being tracked by this instance.
    /// </summary>
    /// <returns></returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region Methods

    /// <summary>
    /// Clears the current container
    /// </summary>
    public void Clear()
    {
      _formElements.Clear();
    }

    /// <summary>
    /// Determines whether the element is currently being tracked
    /// </summary>
    /// <param name="formElementName">Element id to search for</param>
    /// <returns>True if the element exists in the current collection, otherwise false</returns>
    public Boolean Contains(String formElementName)
    {
      if (String.IsNullOrEmpty(formElementName))
        return false;

      return _formElements.ContainsKey(formElementName);
    }

    /// <summary>
    /// Adds the element to tracking
    /// </summary>
    /// <param name="formElementName">Id of the element to add to tracking</param>
    public void Add(String formElementName)
    {
      if (String.IsNullOrEmpty(formElementName))
        throw new ArgumentNullException("formElementName");

      // Indexer assignment makes adding an already-tracked id a no-op instead of an error.
      _formElements[formElementName] = 0;
    }

    /// <summary>
    /// Removes the element from tracking
    /// </summary>
    /// <param name="formElementName">Id of the element to remove</param>
    public Boolean Remove(String formElementName)
    {
      if (String.IsNullOrEmpty(formElementName))
        throw new ArgumentNullException("formElementName");

      // Returns false when the id was not tracked.
      return _formElements.Remove(formElementName);
    }

    /// <summary>
    /// Updates the container with form parameters that are about to be used to
    /// update the screen.
    /// </summary>
    /// <param name="formParms">Form parameters indicating what elements are about to be updated</param>
    public void Update(params FormParameter[] formParms)
    {
      if (formParms == null)
        throw new ArgumentNullException("formParms");

      Update((IEnumerable<FormParameter>)formParms);
    }

    /// <summary>
    /// Updates the container with form parameters that are about to be used to
    /// update the screen.
    /// </summary>
    /// <param name="formParms">Form parameters indicating what elements are about to be updated</param>
    public void Update(IEnumerable<FormParameter> formParms)
    {
      if (formParms == null)
        throw new ArgumentNullException("formParms");

      // A single-space value means the host is restoring the element, so it stops being tracked;
      // any other value marks it as modified.
      foreach (FormParameter p in formParms)
      {
        if (p is FormTextOverride)
        {
          // form text element, add/remove from tracking
          var tmpParm = (FormTextOverride)p;
          // Text overrides with an empty id or prompt index are ignored rather than tracked.
          if (!String.IsNullOrEmpty(tmpParm.TextElementId) && !String.IsNullOrEmpty(tmpParm.PromptIndexNumber))
          {
            if (tmpParm.PromptIndexNumber == " ")
              Remove(tmpParm.TextElementId);
            else
              Add(tmpParm.TextElementId);
          }
        }
        else if (p is FormPromptTextOverride)
        {
          // form prompt element, add/remove from tracking
          var tmpParm = (FormPromptTextOverride)p;
          // Unlike text overrides, an empty LabelId or ButtonId reaches Add or Remove and throws
          // ArgumentNullException.
          if (tmpParm.Text == " ")
            Remove(tmpParm.LabelId);
          else
            Add(tmpParm.LabelId);
        }
        else if (p is FormButtonTextOverride)
        {
          // form button element, add/remove from tracking
          var tmpParm = (FormButtonTextOverride)p;
          if (tmpParm.Text == " ")
            Remove(tmpParm.ButtonId);
          else
            Add(tmpParm.ButtonId);
        }
      }
    }

    /// <summary>
    /// Returns a collection of FormParameter objects that indicate how to restore the 
    /// prompt text of the modified elements
    /// </summary>
    public FormParameter[] GetResetFormParameters()
    {
      // The tracked set is not cleared here; callers must call Clear after the resets are sent.
      if (!Any)
        return new FormParameter[0];

      List<FormParameter> formParms = new List<FormParameter>(Count);
      foreach (String elementName in this)
      {
        if (_noResetElementNames.ContainsKey(elementName) == false)
          formParms.Add(new FormPromptTextOverride(elementName));
      }

      return formParms.ToArray();
    }
    
    #endregion
  }
}
