/*
 * Translates call-forwarding settings between two models: FwdItem entries that carry feature flags
 * for one direction (internal or external), and FmcForwarding records that carry one ForwardState
 * per forwarding type. GetForwarding turns items into records, optionally merging in a line's
 * current records after converting them with GetFwdItems, and passes the records to the XML
 * library to build a set-forwarding command. GetFwdItems does the reverse, splitting each record
 * into an internal and an external item. The two mapping methods link ForwardingType values to
 * type flags, and GetEmptyForwarding supplies the default record for any type left without data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

namespace CALBEREL.Atlas.Telephony.PBX.FreeSwitch.Helper
{
   internal class ForwardingHelper
   {
      /// <summary>
      /// Checks the flags in a fixed order, Inactive first and SimpleTimeframe last, and returns
      /// the first match, so flags holding both ForwardAlways and ForwardBusy give Always.
      /// ComplexTimeframe is never returned, and a value with none of the seven type flags gives
      /// None.
      /// </summary>
      public static ForwardingType FeatureForwardFlagsToForwardingType(enumFeatureForwardFlags a_flag)
      {
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardInactive))
         {
            return ForwardingType.Inactive;
         }
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardAlways))
         {
            return ForwardingType.Always;
         }
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardBusy))
         {
            return ForwardingType.Busy;
         }
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardUnavailable))
         {
            return ForwardingType.Unavailable;
         }
         if(a_flag.HasFlag(enumFeatureForwardFlags.ForwardNoAnswer))
         {
            return ForwardingType.NoAnswer;
         }
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardLowBalance))
         {
            return ForwardingType.Lowbalance;
         }
         if (a_flag.HasFlag(enumFeatureForwardFlags.ForwardSimpleTimeFrame))
         {
            return ForwardingType.SimpleTimeframe;
         }
         return ForwardingType.None;
      }

      public static enumFeatureForwardFlags ForwardingTypeToFeatureForwardFlags(ForwardingType a_type)
      {
         // Maps each of the seven types above to its flag. None, ComplexTimeframe and any other
         // value fall to the default and give Empty, which adds no bit when GetFwdItems ORs
         // direction flags onto it.
         switch(a_type)
         {
            case ForwardingType.Inactive:
               return enumFeatureForwardFlags.ForwardInactive;
            case ForwardingType.NoAnswer:
               return enumFeatureForwardFlags.ForwardNoAnswer;
            case ForwardingType.Always:
               return enumFeatureForwardFlags.ForwardAlways;
            case ForwardingType.Busy:
               return enumFeatureForwardFlags.ForwardBusy;
            case ForwardingType.Unavailable:
               return enumFeatureForwardFlags.ForwardUnavailable;
            case ForwardingType.Lowbalance:
               return enumFeatureForwardFlags.ForwardLowBalance;
            case ForwardingType.SimpleTimeframe:
               return enumFeatureForwardFlags.ForwardSimpleTimeFrame;
            default:
               return enumFeatureForwardFlags.Empty;

         }
      }

      /// <summary>
      /// Builds a set-forwarding command for one line from the requested items in a_fwd. When a_fwd
      /// is null, no items are read and the command carries only default records. When a_line is
      /// given, its current forwardings are used for merging.
      /// </summary>
      public static dbApiCmd GetForwarding(string a_gwName, string a_lineAddress, FwdItems a_fwd = null, FsFmcLine a_line = null)
      {

         Dictionary<ForwardingType, FmcForwarding> fwds = new Dictionary<ForwardingType, FmcForwarding>();
         if(null != a_fwd)
         {
            FwdItems fwdsSet = new FwdItems(a_fwd);
            enumFeatureForwardFlags unusedModes = enumFeatureForwardFlags.Empty;
            if(a_line != null)
            {
               // Converts the line's stored records back into items. A null result, from no
               // records, skips the merge.
               FwdItems lineFwdsSet = GetFwdItems(a_line.m_forwardings);

               if(null != lineFwdsSet)
               {
                 
                  // Modes that ModesUnused reports for the line are removed from the requested set
                  // and refilled from the line's own items, so those modes keep the line's current
                  // setting. Mode is tested as a bit mask, so an item matches when it shares any
                  // bit with unusedModes.
                  unusedModes = fwdsSet.ModesUnused(a_line);
                  fwdsSet.RemoveAll(i => ((i.Mode & unusedModes) != 0));


                  foreach (FwdItem i in lineFwdsSet)
                  {
                     if ((i.Mode & unusedModes) != 0)
                     {
                        fwdsSet.Add(i);
                     }
                  }
               }
            }
            
            foreach (FwdItem i in fwdsSet)
            {
               var fwdType = ForwardingHelper.FeatureForwardFlagsToForwardingType(i.Flags);
               if (fwdType != ForwardingType.None)
               {
                  // Items whose mode shares a bit with ModesReset are skipped. Their type gets the
                  // default record after the loop unless another item fills it.
                  if((fwdsSet.ModesReset & i.Mode) == 0)
                  {
                     FmcForwarding fwd = null;
                     // There is one record per type. The internal and external items of a type
                     // merge into the same record, which starts Inactive and collects state bits
                     // from both.
                     if (!fwds.TryGetValue(fwdType, out fwd))
                     {
                        fwd = new FmcForwarding();
                        fwd.lineName = a_lineAddress;
                        fwd.gwName = a_gwName;
                        fwd.type = fwdType;
                        fwd.state = ForwardState.Inactive;
                        fwds.Add(fwdType, fwd);
                     }
                     if (i.Flags.HasFlag(enumFeatureForwardFlags.ForwardExternal))
                     {
                        // For Busy with the not-while-in-call modifier, that modifier replaces the
                        // voicemail check. NoAnswer and Inactive never get the voicemail bit.
                        if (fwdType == ForwardingType.Busy && i.Flags.HasFlag(enumFeatureForwardFlags.ForwardModifierNotWhileInCall))
                        {
                           fwd.state |= ForwardState.ComplexTimeframeNotWhileInCallExtern;
                        }
                        else if (fwdType == ForwardingType.Always || fwdType == ForwardingType.Busy || fwdType == ForwardingType.Unavailable || fwdType == ForwardingType.Lowbalance || fwdType == ForwardingType.SimpleTimeframe)
                        {
                           if (i.Flags.HasFlag(enumFeatureForwardFlags.ForwardModifierVoiceMail))
                           {
                              fwd.state |= ForwardState.ForwardToVoiceMail;
                           }
                        }

                        // Each external item of this type overwrites the number, so the last one
                        // read wins.
                        fwd.numberExt = i.FwdNumber;

                        // Enabled only when there is a target (voicemail, not-while-in-call, or a
                        // non-empty number) and the item is On. For example, an On Always item
                        // with an empty number and no voicemail modifier stays disabled.
                        if (fwd.state.HasFlag(ForwardState.ForwardToVoiceMail) || fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallExtern) || !String.IsNullOrEmpty(fwd.numberExt))
                        {
                           if (i.State == enumFeatureStates.On)
                           {
                              fwd.state |= ForwardState.EnabledExternal;
                           }
                        }

                     }
                     // Mirrors the external branch, writing numberInt and the Intern state bits.
                     if (i.Flags.HasFlag(enumFeatureForwardFlags.ForwardInternal))
                     {
                        if (fwdType == ForwardingType.Busy && i.Flags.HasFlag(enumFeatureForwardFlags.ForwardModifierNotWhileInCall))
                        {
                           fwd.state |= ForwardState.ComplexTimeframeNotWhileInCallIntern;
                        }
                        else if (fwdType == ForwardingType.Always || fwdType == ForwardingType.Busy || fwdType == ForwardingType.Unavailable || fwdType == ForwardingType.Lowbalance || fwdType == ForwardingType.SimpleTimeframe)
                        {
                           if (i.Flags.HasFlag(enumFeatureForwardFlags.ForwardModifierVoiceMail))
                           {
                              fwd.state |= ForwardState.ForwardToVoiceMailIntern;
                           }
                        }
                        fwd.numberInt = i.FwdNumber;
                        if (fwd.state.HasFlag(ForwardState.ForwardToVoiceMailIntern) || fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallIntern) || !String.IsNullOrEmpty(fwd.numberInt))
                        {
                           if (i.State == enumFeatureStates.On)
                           {
                              fwd.state |= ForwardState.EnabledInternal;
                           }
                        }

                     }
                     if (fwdType == ForwardingType.NoAnswer)
                     {
                        // Only a non-positive time is replaced. Starting from zero, delays read as
                        // 15 then 20 leave 15, while 0 then 20 end at 20.
                        if (fwd.time <= 0)
                        {
                           fwd.time = i.FwdDelay;
                        }
                     }
                  }
               }
            }
         }
         // Every type gets a record, so the command always carries eight. This includes
         // ComplexTimeframe, which the flag mapping never produces and which therefore always gets
         // the default.
         if(!fwds.ContainsKey(ForwardingType.Inactive))
         {
            fwds.Add(ForwardingType.Inactive, GetEmptyForwarding(ForwardingType.Inactive, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.NoAnswer))
         {
            fwds.Add(ForwardingType.NoAnswer, GetEmptyForwarding(ForwardingType.NoAnswer, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.Always))
         {
            fwds.Add(ForwardingType.Always, GetEmptyForwarding(ForwardingType.Always, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.Busy))
         {
            fwds.Add(ForwardingType.Busy, GetEmptyForwarding(ForwardingType.Busy, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.Unavailable))
         {
            fwds.Add(ForwardingType.Unavailable, GetEmptyForwarding(ForwardingType.Unavailable, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.Lowbalance))
         {
            fwds.Add(ForwardingType.Lowbalance, GetEmptyForwarding(ForwardingType.Lowbalance, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.SimpleTimeframe))
         {
            fwds.Add(ForwardingType.SimpleTimeframe, GetEmptyForwarding(ForwardingType.SimpleTimeframe, a_gwName, a_lineAddress));
         }
         if (!fwds.ContainsKey(ForwardingType.ComplexTimeframe))
         {
            fwds.Add(ForwardingType.ComplexTimeframe, GetEmptyForwarding(ForwardingType.ComplexTimeframe, a_gwName, a_lineAddress));
         }

         return FreeSwitchXmlLib.OneNumberHelper.FsXmlLibForwarding.GetCommandObjectSetForwarding(fwds.Values.ToArray());
      }

      /// <summary>
      /// Builds the default record for a type with no data: empty numbers and zero delay. Five
      /// types default to voicemail in both directions with both directions enabled; every other
      /// type is Inactive.
      /// </summary>
      private static FmcForwarding GetEmptyForwarding(ForwardingType a_type, string a_gwName = "", string a_lineAddress = "")
      {

         FmcForwarding fwd = new FmcForwarding();
         fwd.gwName = a_gwName;
         fwd.lineName = a_lineAddress;
         fwd.numberExt = "";
         fwd.numberInt = "";
         fwd.time = 0;
         fwd.type = a_type;

         switch (a_type)
         {
            case ForwardingType.Always:
            case ForwardingType.Busy:
            case ForwardingType.Unavailable:
            case ForwardingType.Lowbalance:
            case ForwardingType.SimpleTimeframe:
               // Passed through GetFwdItems, such a record gives two On items with the voicemail
               // modifier, because the voicemail bits count as a target even with empty numbers.
               fwd.state = ForwardState.ForwardToVoiceMailIntern | ForwardState.ForwardToVoiceMail | ForwardState.EnabledInternal | ForwardState.EnabledExternal;
               break;
            default:
               fwd.state = ForwardState.Inactive;
               break;
         }
         return fwd;
      }


      /// <summary>
      /// Returns a FwdItems collection taken from a_forwarding.
      /// </summary>
      /// <param name="a_forwarding">dbApiCmd-Result containing all forwardings for a line</param>
      /// <returns>FwdItems with all forwardings from Line, or null</returns>
      public static FwdItems GetFwdItems(dbApiCmd a_forwarding)
      {
         // Stays null unless a record is read, so an empty Items collection also returns null.
         FwdItems fwds = null;
         if (null == a_forwarding || null == a_forwarding.Items)
         {
            return fwds;
         }


         foreach (FmcForwarding fwd in a_forwarding.Items)
         {

            // Each record splits into an internal and an external item with the same type flag;
            // both start Off.
            FwdItem itemInt = new FwdItem();
            FwdItem itemExt = new FwdItem();
            itemInt.Flags = ForwardingTypeToFeatureForwardFlags(fwd.type);
            itemExt.Flags = ForwardingTypeToFeatureForwardFlags(fwd.type);
            itemInt.Type = enumFeatures.Forwarding;
            itemExt.Type = enumFeatures.Forwarding;

            itemInt.Flags |= enumFeatureForwardFlags.ForwardInternal;
            itemInt.State = enumFeatureStates.Off;
            itemInt.FwdNumber = fwd.numberInt == null ? "" : fwd.numberInt;

            itemExt.Flags |= enumFeatureForwardFlags.ForwardExternal;
            itemExt.State = enumFeatureStates.Off;
            itemExt.FwdNumber = fwd.numberExt == null ? "" : fwd.numberExt;

            // An item turns On only when its direction's Enabled bit is set and it has a target: a
            // non-empty number, or the voicemail or not-while-in-call bit. GetForwarding applies
            // the same target test when it sets the Enabled bits.
            if (fwd.state.HasFlag(ForwardState.EnabledInternal))
            {
               if (!String.IsNullOrEmpty(fwd.numberInt) || fwd.state.HasFlag(ForwardState.ForwardToVoiceMailIntern) || fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallIntern))
               {
                  itemInt.State = enumFeatureStates.On;
               }
            }
            
            if (fwd.state.HasFlag(ForwardState.EnabledExternal))
            {
               if (!String.IsNullOrEmpty(fwd.numberExt) || fwd.state.HasFlag(ForwardState.ForwardToVoiceMail) || fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallExtern))
               {
                  itemExt.State = enumFeatureStates.On;
               }
            }

            // Turns the direction's state bits into the modifier flags that GetForwarding reads
            // back.
            itemExt.Flags |= fwd.state.HasFlag(ForwardState.ForwardToVoiceMail) ? enumFeatureForwardFlags.ForwardModifierVoiceMail : enumFeatureForwardFlags.Empty;
            itemExt.Flags |= fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallExtern) ? enumFeatureForwardFlags.ForwardModifierNotWhileInCall : enumFeatureForwardFlags.Empty;
            itemInt.Flags |= fwd.state.HasFlag(ForwardState.ForwardToVoiceMailIntern) ? enumFeatureForwardFlags.ForwardModifierVoiceMail : enumFeatureForwardFlags.Empty;
            itemInt.Flags |= fwd.state.HasFlag(ForwardState.ComplexTimeframeNotWhileInCallIntern) ? enumFeatureForwardFlags.ForwardModifierNotWhileInCall : enumFeatureForwardFlags.Empty;
            


            // Only NoAnswer carries a delay, copied to both items.
            if(fwd.type == ForwardingType.NoAnswer)
            {
               itemInt.FwdDelay = fwd.time;
               itemExt.FwdDelay = fwd.time;
            }

            if (null == fwds)
            {
               fwds = new FwdItems(enumFeatures.Forwarding);
            }

            fwds.Add(itemInt);
            fwds.Add(itemExt);
            
         }
         return fwds;
      }

   }
}
