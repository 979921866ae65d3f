/*
 * Compares a locally held match (the "current" objects) with the server's copy (the "original"
 * objects) and appends one MatchMismatch to a caller-supplied list for each difference found, each
 * carrying an identification, a server value, a local value and a property name. People are paired
 * by personId: a first pass reports entries that exist only locally, and a second pass walks the
 * server list and either compares the paired record field by field or reports the server entry as
 * absent locally. GetValueOrNull("null") fills whichever side has no value, so readers can tell
 * which side is missing. The file also loads match notes from SQLite into the shared
 * ServerPluginMatch, then sets its update flag, and tests whether a prematch Data payload carries
 * any section at all.
 */
using Code;
using DataObjects;
using GeniusSports.LiveStats.DataWarehouse;
using GeniusSports.LiveStats.Utils;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Sockets;
using System.Resources;
using System.Runtime.Serialization.Json;
using Data = Code.PrematchInfo.Data;

namespace InArenaPlugin
{
	partial class InArenaPlugin
	{
		#region MatchInfo comparator Private methods
		/// <summary>
		/// Appends player differences for one team to match_Mismatch_List. TeamName is used only as
		/// a "(Team)" suffix in the messages. The list is never cleared here, so the caller decides
		/// whether results from several calls accumulate.
		/// </summary>
		private static void compareTeamPlayers(string TeamName, List<Player> currentPlayers, List<Player> originalPlayers, List<MatchMismatch> match_Mismatch_List)
		{
			// With no local players the method returns before the second pass, so server players
			// are not reported as missing locally and no field comparison happens for this team.
			if (currentPlayers.Count <= 0) { return; }

			for (int i = 0; i < currentPlayers.Count; i++)
			{
				// List.Find returns the first player with the same personId, so if an id is
				// duplicated, only its first occurrence is used as the match.
				Player res = originalPlayers.Find((Player item) => item.personId == currentPlayers[i].personId);
				if (res == null) // check if the person isn't on the server data
				{
					MatchMismatch wrongReceived = new MatchMismatch();
					// Identification reads "Family First (Team)", so a player named Lee Ann on
					// team Hawks shows as "Lee Ann (Hawks)".
					wrongReceived.identification = currentPlayers[i].familyName + " " + currentPlayers[i].firstName + " (" + TeamName + ")";
					wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null");
					wrongReceived.local_value = currentPlayers[i].familyName + " " + currentPlayers[i].firstName + " (" + TeamName + ")";
					wrongReceived.property_name = "Player";

					match_Mismatch_List.Add(wrongReceived);
                }
            }

			// Second pass: each server player is either paired with a local player and compared
			// field by field, or reported as existing on the server only.
			for (int i = 0; i < originalPlayers.Count; i++)
			{
				// check if the person is on the match
				Player currentPerson = currentPlayers.Find((Player item) => item.personId == originalPlayers[i].personId);
				if (currentPerson != null)
				{
					// Family and first names are joined with no separator and compared ordinally.
					// C# concatenation turns a null part into empty text, so a null name and an
					// empty name compare equal.
					string serverFullname = originalPlayers[i].familyName + originalPlayers[i].firstName;
					string localFullname = currentPerson.familyName + currentPerson.firstName;

					if (!serverFullname.Equals(localFullname))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].familyName + " " + originalPlayers[i].firstName);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.familyName + " " + currentPerson.firstName);
						wrongReceived.property_name = "Player";

						match_Mismatch_List.Add(wrongReceived);
					}

					string serverFullInternationalname = originalPlayers[i].internationalFamilyName + originalPlayers[i].internationalFirstName;
					string localFullInternationalname = currentPerson.internationalFamilyName + currentPerson.internationalFirstName;

					// Unlike the plain-name entry, the identification here has no team suffix; the
					// team is appended to each value only when that side is not the "null" marker.
					if (!serverFullInternationalname.Equals(localFullInternationalname))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName;
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].internationalFamilyName + " " + originalPlayers[i].internationalFirstName);
						if (!wrongReceived.server_value.Equals(PlugIn_DB_Library.GetValueOrNull("null"))) { wrongReceived.server_value += " (" + TeamName + ")"; }
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.internationalFamilyName + " " + currentPerson.internationalFirstName);
						if (!wrongReceived.local_value.Equals(PlugIn_DB_Library.GetValueOrNull("null"))) { wrongReceived.local_value += " (" + TeamName + ")"; }
						wrongReceived.property_name = "Player international name";

						match_Mismatch_List.Add(wrongReceived);
					}

					// A birth-date difference is only reported when the server date converts to more
					// than 3600000. A server date at or near the conversion's zero point is treated
					// as unset and never raised against the local one.
					long serverDOB = PlugIn_DB_Library.ConvertDateTimeToLong(originalPlayers[i].dob);
					// The date is converted three times: once as serverDOB for the threshold test,
					// and twice more for the inequality test.
					if (PlugIn_DB_Library.ConvertDateTimeToLong(originalPlayers[i].dob) != PlugIn_DB_Library.ConvertDateTimeToLong(currentPerson.dob) && serverDOB > 3600000)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						// Dates are shown as yyyy-MM-dd, so a 2001-03-09 birth date appears as
						// "2001-03-09" on the matching side.
						wrongReceived.server_value = originalPlayers[i].dob.ToString("yyyy-MM-dd");
						if (PlugIn_DB_Library.ConvertDateTimeToLong(originalPlayers[i].dob) <= 0) { wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null"); }

						wrongReceived.local_value = currentPerson.dob.ToString("yyyy-MM-dd");
						if (PlugIn_DB_Library.ConvertDateTimeToLong(currentPerson.dob) <= 0) { wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull("null"); }

						wrongReceived.property_name = "Player Date of birth";
						match_Mismatch_List.Add(wrongReceived);
					}

					if (originalPlayers[i].shirtNumber != currentPerson.shirtNumber)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						// A null shirt number is turned into an empty string before
						// GetValueOrNull, so the display value is never built from null.
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].shirtNumber ?? "");
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.shirtNumber ?? "");

						wrongReceived.property_name = "Player Playing number";
						match_Mismatch_List.Add(wrongReceived);
					}

					SetInformation setInfo, liveStatSetInfo;
					setInfo = null;
					liveStatSetInfo = null;
					// Only the first SetInformation entry on each side is compared; any later
					// entries are ignored.
					if (originalPlayers[i].setInformation.Count > 0) setInfo = originalPlayers[i].setInformation[0];
					if (currentPerson.setInformation.Count > 0) liveStatSetInfo = currentPerson.setInformation[0];

					// When the local player has no set information, neither active nor captain is
					// compared, whatever the server holds.
					if (!(liveStatSetInfo is null))
					{
						if (!(setInfo is null))
						{
							// Both sides have set information, so active and captain are each
							// compared directly and reported separately.
							if (setInfo.active != liveStatSetInfo.active)
							{
								MatchMismatch wrongReceived = new MatchMismatch();
								wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName;
								wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(setInfo.active.ToString() ?? "");
								wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(liveStatSetInfo.active.ToString() ?? "");
								wrongReceived.property_name = "Player Active";
								match_Mismatch_List.Add(wrongReceived);
							}

							if (setInfo.captain != liveStatSetInfo.captain)
							{
								MatchMismatch wrongReceived = new MatchMismatch();
								wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName;
								wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(setInfo.captain.ToString() ?? "");
								wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(liveStatSetInfo.captain.ToString() ?? "");
								wrongReceived.property_name = "Player Captain";
								match_Mismatch_List.Add(wrongReceived);
							}
						}
						else
						{
							// The server has no set information, so only a local captain flag
							// equal to Captain.True is reported, against the "null" marker; a
							// local active flag is not checked.
							if (liveStatSetInfo.captain.Equals(Captain.True))
							{
								MatchMismatch wrongReceived = new MatchMismatch();
								wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName;
								wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null");
								wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(liveStatSetInfo.captain.ToString() ?? "");
								wrongReceived.property_name = "Player Captain";
								match_Mismatch_List.Add(wrongReceived);
							}
						}

					}

					if (originalPlayers[i].TVName != currentPerson.TVName)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].TVName);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.TVName);
						wrongReceived.property_name = "Player TV name";
						match_Mismatch_List.Add(wrongReceived);
					}

					if (originalPlayers[i].scoreboardName != currentPerson.scoreboardName)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].scoreboardName);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.scoreboardName);
						wrongReceived.property_name = "Player Scoreboard name";
						match_Mismatch_List.Add(wrongReceived);
					}

					if (originalPlayers[i].nickName != currentPerson.nickName)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].nickName);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.nickName);
						wrongReceived.property_name = "Player Nick name";
						match_Mismatch_List.Add(wrongReceived);
					}

					// Role values are shown through ToString, so the mismatch text holds the
					// member name of the role value on each side.
					if (originalPlayers[i].role != currentPerson.role)
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalPlayers[i].role.ToString() ?? "");
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.role.ToString() ?? "");
						wrongReceived.property_name = "Player Role";
						match_Mismatch_List.Add(wrongReceived);
					}


				}
				else
				{
					// A server player with no local counterpart uses the same "Player" property
					// name as a local-only player; only which side holds the "null" marker tells
					// the two cases apart.
					MatchMismatch possibleDelete = new MatchMismatch();
					possibleDelete.identification = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
					possibleDelete.server_value = originalPlayers[i].familyName + " " + originalPlayers[i].firstName + " (" + TeamName + ")";
					possibleDelete.local_value = PlugIn_DB_Library.GetValueOrNull("null");
					possibleDelete.property_name = "Player";

					match_Mismatch_List.Add(possibleDelete);
				}
			}
		}

		/// <summary>
		/// Appends staff differences for one team. There is no early return on an empty local list,
		/// so every server staff member of a compared type is then reported as missing locally.
		/// </summary>
		private static void compareTeamStaff(string TeamName,List<Staff> currentStaff, List<Staff> originalStaff, List<MatchMismatch> match_Mismatch_List)
		{
			// This pass reports local-only staff of any type, while the server pass below only
			// looks at the three listed types.
			for (int i = 0; i < currentStaff.Count; i++)
			{
				Staff res = originalStaff.Find((Staff item) => item.personId == currentStaff[i].personId);
				if (res == null) // check if the person isn't on the server data
				{
					MatchMismatch wrongReceived = new MatchMismatch();
					wrongReceived.identification = currentStaff[i].familyName + " " + currentStaff[i].firstName + " (" + TeamName + ")";
					wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null");
					wrongReceived.local_value = currentStaff[i].familyName + " " + currentStaff[i].firstName + " (" + TeamName + ")";
					wrongReceived.property_name = "Team Staff";

					match_Mismatch_List.Add(wrongReceived);
				}
			}
			for (int i = 0; i < originalStaff.Count; i++)
			{
				// Only Support, Other and Unknown staff from the server are compared or reported
				// as missing. Server staff of any other type are skipped entirely, even when no
				// local counterpart exists.
				if (originalStaff[i].type.Equals(StaffType.Support) ||
						originalStaff[i].type.Equals(StaffType.Other) ||
						originalStaff[i].type.Equals(StaffType.Unknown))
				{
					Staff currentPerson = currentStaff.Find((Staff item) => item.personId == originalStaff[i].personId);
					if (currentPerson != null) // check if the staff is on the match data
					{
						string serverFullname = originalStaff[i].familyName + originalStaff[i].firstName;
						string localFullname = currentPerson.familyName +currentPerson.firstName;

						if (!serverFullname.Equals(localFullname))
						{
							MatchMismatch wrongReceived = new MatchMismatch();
							wrongReceived.identification = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
							// For staff the team suffix is part of both values, not only of the
							// identification.
							wrongReceived.server_value = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
							wrongReceived.local_value = currentPerson.familyName + " " + currentPerson.firstName + " (" + TeamName + ")";
							wrongReceived.property_name = "Team Staff Name";

							match_Mismatch_List.Add(wrongReceived);
						}

						// Both codes are passed through GetValueOrNull before comparing, so the
						// comparison is made on the display values shown in the entry.
						if(!PlugIn_DB_Library.GetValueOrNull(originalStaff[i].nationalityCode).Equals(PlugIn_DB_Library.GetValueOrNull(currentPerson.nationalityCode)))
						{
							MatchMismatch wrongReceived = new MatchMismatch();
							wrongReceived.identification = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
							wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalStaff[i].nationalityCode);
							wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.nationalityCode);
							wrongReceived.property_name = "Team Staff Nationality code";

							match_Mismatch_List.Add(wrongReceived);
						}

						// Null parts concatenate as empty, so a missing international first name
						// equals an empty one here.
						string serverFullInternationalname = originalStaff[i].internationalFamilyName + originalStaff[i].internationalFirstName;
						string localFullInternationalname = currentPerson.internationalFamilyName + currentPerson.internationalFirstName;
						if (!serverFullInternationalname.Equals(localFullInternationalname))
						{
							MatchMismatch wrongReceived = new MatchMismatch();
							wrongReceived.identification = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
							wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalStaff[i].internationalFamilyName + " " + originalStaff[i].internationalFirstName);
							wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPerson.internationalFamilyName + " " + currentPerson.internationalFirstName);
							wrongReceived.property_name = "Team Staff International Name";

							match_Mismatch_List.Add(wrongReceived);
						}

					}
					else
					{
						// A missing staff member is reported under "Team Member", while a
						// local-only one uses "Team Staff", so the property name alone tells the
						// direction.
						MatchMismatch possibleDelete = new MatchMismatch();
						possibleDelete.identification = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
						possibleDelete.server_value = originalStaff[i].familyName + " " + originalStaff[i].firstName + " (" + TeamName + ")";
						possibleDelete.local_value = PlugIn_DB_Library.GetValueOrNull("null");
						possibleDelete.property_name = "Team Member";

						match_Mismatch_List.Add(possibleDelete);
					}
				}
			}
		}
		/// <summary>
		/// Appends differences between local and server match officials. Officials belong to no
		/// team, so neither identification nor values carry a team suffix.
		/// </summary>
		private static void compareMatchOfficials(List<Referee> currentReferees, List<Referee> originalReferees, List<MatchMismatch> match_Mismatch_List)
		{
			for (int i = 0; i < currentReferees.Count; i++)
			{
				Referee res = originalReferees.Find((Referee item) => item.personId == currentReferees[i].personId);
				if (res == null) // check if the person isn't on the server data
				{
					MatchMismatch wrongReceived = new MatchMismatch();
					wrongReceived.identification = currentReferees[i].familyName + " " + currentReferees[i].firstName;
					wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null");
					wrongReceived.local_value = currentReferees[i].familyName + " " + currentReferees[i].firstName;
					wrongReceived.property_name = "Official";

					match_Mismatch_List.Add(wrongReceived);
				}
			}

			for (int i = 0; i < originalReferees.Count; i++)
			{
				// Pairing is by personId, so a renamed official with the same id produces an
				// "Official Name" entry instead of an add/remove pair.
				Referee currentReferee = currentReferees.Find((Referee item) => item.personId == originalReferees[i].personId);
				if (currentReferee != null)
				{
					string serverFullname = originalReferees[i].familyName + originalReferees[i].firstName;
					string localFullname = currentReferee.familyName + currentReferee.firstName;

					if (!serverFullname.Equals(localFullname))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalReferees[i].familyName + " " + originalReferees[i].firstName;
						wrongReceived.server_value = originalReferees[i].familyName + " " + originalReferees[i].firstName;
						wrongReceived.local_value = currentReferee.familyName + " " + currentReferee.firstName;
						wrongReceived.property_name = "Official Name";

						match_Mismatch_List.Add(wrongReceived);
					}
					// A missing (null) nationality code or nickname compares as an empty one.
					if (!PlugIn_DB_Library.GetValueOrNull(originalReferees[i].nationalityCode).Equals(PlugIn_DB_Library.GetValueOrNull(currentReferee.nationalityCode)))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalReferees[i].familyName + " " + originalReferees[i].firstName;
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalReferees[i].nationalityCode);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentReferee.nationalityCode);
						wrongReceived.property_name = "Official Nationality";

						match_Mismatch_List.Add(wrongReceived);
					}

					if (!PlugIn_DB_Library.GetValueOrNull(originalReferees[i].nickName).Equals(PlugIn_DB_Library.GetValueOrNull(currentReferee.nickName)))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalReferees[i].familyName + " " + originalReferees[i].firstName;
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalReferees[i].nickName);
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentReferee.nickName);
						wrongReceived.property_name = "Official Nickname";

						match_Mismatch_List.Add(wrongReceived);
					}

					// The type is compared with Equals, and both values are shown through
					// ToString.
					if (!originalReferees[i].type.Equals(currentReferee.type))
					{
						MatchMismatch wrongReceived = new MatchMismatch();
						wrongReceived.identification = originalReferees[i].familyName + " " + originalReferees[i].firstName;
						wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalReferees[i].type.ToString() ?? "");
						wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentReferee.type.ToString() ?? "");
						wrongReceived.property_name = "Official Type";

						match_Mismatch_List.Add(wrongReceived);
					}
				}
				else
				{
					MatchMismatch possibleDelete = new MatchMismatch();
					possibleDelete.identification = originalReferees[i].familyName + " " + originalReferees[i].firstName;
					possibleDelete.server_value = originalReferees[i].familyName + " " + originalReferees[i].firstName;
					possibleDelete.local_value = PlugIn_DB_Library.GetValueOrNull("null");
					possibleDelete.property_name = "Official";

					match_Mismatch_List.Add(possibleDelete);
				}
			}
		}
		/// <summary>
		/// Operators are checked only for presence by personId; a paired operator is never compared
		/// field by field, so name changes on either side produce no entry.
		/// </summary>
		private static void compareMatchOperators(List<DataObjects.Operator> currentOperators, List<DataObjects.Operator> originalOperators, List<MatchMismatch> match_Mismatch_List)
		{
			for (int i = 0; i < currentOperators.Count; i++)
			{
				DataObjects.Operator res = originalOperators.Find((DataObjects.Operator item) => item.personId == currentOperators[i].personId);
				if (res == null) // check if the person isn't on the server data
				{
					MatchMismatch wrongReceived = new MatchMismatch();
					wrongReceived.identification = currentOperators[i].familyName + " " + currentOperators[i].firstName;
					wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull("null");
					wrongReceived.local_value = currentOperators[i].familyName + " " + currentOperators[i].firstName;
					wrongReceived.property_name = "Operator";
					match_Mismatch_List.Add(wrongReceived);
				}
			}

			for (int i = 0; i < originalOperators.Count; i++)
			{
				DataObjects.Operator currentOperator = currentOperators.Find((DataObjects.Operator item) => item.personId == originalOperators[i].personId);
				if (currentOperator == null)
				{
					MatchMismatch possibleDelete = new MatchMismatch();
					possibleDelete.identification = originalOperators[i].familyName + " " + originalOperators[i].firstName;
					possibleDelete.server_value = originalOperators[i].familyName + " " + originalOperators[i].firstName;
					possibleDelete.local_value = PlugIn_DB_Library.GetValueOrNull("null");
					possibleDelete.property_name = "Operator";
					match_Mismatch_List.Add(possibleDelete);
				}
			}
		}
		/// <summary>
		/// Compares three numeric game settings and leaves identification unset on every entry,
		/// since they belong to the match and not to a person.
		/// </summary>
		private static void compareMatchSetup(Setup currentMatchSetup, Setup originalMatchSetup, List<MatchMismatch> match_Mismatch_List)
		{
			// A server value of zero or less is treated as not configured and never reported. For
			// example, a server pointsForWin of 0 against a local 25 adds nothing, while a server
			// 25 against a local 21 adds an entry with server "25" and local "21".
			if (!currentMatchSetup.settings.numberOfGameSet.Equals(originalMatchSetup.settings.numberOfGameSet) &&
				originalMatchSetup.settings.numberOfGameSet > 0)
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalMatchSetup.settings.numberOfGameSet.ToString() ?? "";
				wrongReceived.local_value = currentMatchSetup.settings.numberOfGameSet.ToString() ?? "";
				wrongReceived.property_name = "Game setup | Playable Game Set";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!currentMatchSetup.settings.pointsForWin.Equals(originalMatchSetup.settings.pointsForWin) &&
				originalMatchSetup.settings.pointsForWin > 0)
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalMatchSetup.settings.pointsForWin.ToString() ?? "";
				wrongReceived.local_value = currentMatchSetup.settings.pointsForWin.ToString() ?? "";
				wrongReceived.property_name = "Game setup | Set Win score";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!currentMatchSetup.settings.pointsForWinTieBreak.Equals(originalMatchSetup.settings.pointsForWinTieBreak) &&
				originalMatchSetup.settings.pointsForWinTieBreak > 0)
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalMatchSetup.settings.pointsForWinTieBreak.ToString() ?? "";
				wrongReceived.local_value = currentMatchSetup.settings.pointsForWinTieBreak.ToString() ?? "";
				wrongReceived.property_name = "Game setup | Tie break win score";
				match_Mismatch_List.Add(wrongReceived);
			}
		}
		/// <summary>
		/// Compares match-level fields between the local and server matches. Every entry leaves
		/// identification unset and is told apart by property_name alone.
		/// </summary>
		private static void compareMatchInfo(DataObjects.InArenaMatch currentPluginMatch, DataObjects.InArenaMatch originalplugINMatch, List<MatchMismatch> match_Mismatch_List)
		{
			if (!currentPluginMatch.matchInfo.match.matchNumber.Equals(originalplugINMatch.matchInfo.match.matchNumber))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.match.matchNumber.ToString() ?? "";
				wrongReceived.local_value = currentPluginMatch.matchInfo.match.matchNumber.ToString() ?? "";
				wrongReceived.property_name = "Game number";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!currentPluginMatch.matchInfo.competition.competitionName.Equals(originalplugINMatch.matchInfo.competition.competitionName))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.competition.competitionName;
				wrongReceived.local_value = currentPluginMatch.matchInfo.competition.competitionName ?? "";
				wrongReceived.property_name = "Competition Name";
				match_Mismatch_List.Add(wrongReceived);
			}

			// The match time is compared with Equals on the full values but shown only to the
			// second in ISO-like form, such as 2024 style "yyyy-MM-ddTHH:mm:ss" text.
			if (!currentPluginMatch.matchInfo.match.matchTime.Equals(originalplugINMatch.matchInfo.match.matchTime))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.match.matchTime.ToString("yyyy-MM-ddTHH:mm:ss");
				wrongReceived.local_value = currentPluginMatch.matchInfo.match.matchTime.ToString("yyyy-MM-ddTHH:mm:ss");
				wrongReceived.property_name = "Game Date Time";
				match_Mismatch_List.Add(wrongReceived);
			}

			// Venue text fields are compared after GetValueOrNull on both sides, so the comparison
			// uses the same values that are then stored in the entry.
			if (!PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.venueName).Equals(PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.venueName)))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.venueName) ?? "";
				wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.venueName) ?? "";
				wrongReceived.property_name = "Venue";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.suburb).Equals(PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.suburb)))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.suburb);
				wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.suburb);
				wrongReceived.property_name = "City/State";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.surfaceName).Equals(PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.surfaceName)))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.surfaceName) ?? "";
				wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.surfaceName) ?? "";
				wrongReceived.property_name = "Court";
				match_Mismatch_List.Add(wrongReceived);
			}

			// A server country equal to "unspecified" after GetValueOrNull suppresses the entry,
			// whatever the local country is.
			if (!PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.country).Equals(PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.country))
				&& !PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.country).Equals("unspecified"))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = PlugIn_DB_Library.GetValueOrNull(originalplugINMatch.matchInfo.venue.country) ?? "";
				wrongReceived.local_value = PlugIn_DB_Library.GetValueOrNull(currentPluginMatch.matchInfo.venue.country) ?? "";
				wrongReceived.property_name = "Country";
				match_Mismatch_List.Add(wrongReceived);
			}

			// Competition gender is reported under the label "Game Type".
			if (!currentPluginMatch.matchInfo.competition.gender.Equals(originalplugINMatch.matchInfo.competition.gender))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.competition.gender.ToString() ?? "";
				wrongReceived.local_value = currentPluginMatch.matchInfo.competition.gender.ToString() ?? "";
				wrongReceived.property_name = "Game Type";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!currentPluginMatch.matchInfo.match.inConference.Equals(originalplugINMatch.matchInfo.match.inConference))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.match.inConference.ToString() ?? "";
				wrongReceived.local_value = currentPluginMatch.matchInfo.match.inConference.ToString() ?? "";
				wrongReceived.property_name = "Conference Game";
				match_Mismatch_List.Add(wrongReceived);
			}

			if (!currentPluginMatch.matchInfo.venue.isNeutralVenue.Equals(originalplugINMatch.matchInfo.venue.isNeutralVenue))
			{
				MatchMismatch wrongReceived = new MatchMismatch();
				wrongReceived.server_value = originalplugINMatch.matchInfo.venue.isNeutralVenue.ToString() ?? "";
				wrongReceived.local_value = currentPluginMatch.matchInfo.venue.isNeutralVenue.ToString() ?? "";
				wrongReceived.property_name = "Neutral Venue";
				match_Mismatch_List.Add(wrongReceived);
			}
		}

		/// <summary>
		/// Reloads the notes of one match from the local database into the shared
		/// ServerPluginMatch.matchInfo.match_notes and then marks the match info for update.
		/// </summary>
		private static void setMatchComments(int matchID)
        {
			using (SQLiteConnection conn = new SQLiteConnection(DB_ConnectionString))
			{
				// OpenEncrypted is called on the connection before any query, so the database is
				// opened through that extension instead of a plain Open.
				conn.OpenEncrypted();
				// The notes list is cleared before reading, so afterwards it holds only what the
				// database returns; with no rows it stays empty and the update flag is still set.
				ServerPluginMatch.matchInfo.match_notes.Clear();
				using (SQLiteCommand cmd = new SQLiteCommand(String.Format("select Custom_Remarks from Matches_More where ID_Matches={0}", matchID), conn))
				{
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// The column value is cast straight to string, and an empty remark
							// adds nothing to the list.
							string match_notes = (string)reader["Custom_Remarks"];
							if (!match_notes.Equals("")) {
								// the string is #sep# lines
								string[] comments = match_notes.Split('#');
								for (int i = 0; i < comments.Length; i++)
									ServerPluginMatch.matchInfo.match_notes.Add(comments[i]);
							}
						}
					}
				}
				conn.Close();
			}

			// The flag is set only after the connection block ends, so it is raised once the notes
			// list has been fully rebuilt.
			ServerPluginMatch.MatchInfoToUpdate = true;
		}

		/// <summary>
		/// Returns true when data is null or when matches, matchInformation, officials, setup and
		/// standings are all null. Any one non-null section makes it false, even if that section
		/// holds nothing.
		/// </summary>
		private static bool isMatchDataEmpty(Data data)
        {
			bool isMatchDataEmpty = true;

			// The sections are checked for null only; an empty but non-null collection or object
			// still counts as data present.
			if(!(data is null))
            {
				if (!(data.matches is null)) isMatchDataEmpty = false;
				if (!(data.matchInformation is null)) isMatchDataEmpty = false;
				if (!(data.officials is null)) isMatchDataEmpty = false;
				if (!(data.setup is null)) isMatchDataEmpty = false;
				if (!(data.standings is null)) isMatchDataEmpty = false;
			}
			return isMatchDataEmpty;
		}

        #endregion

    }
}
