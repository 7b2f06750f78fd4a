/*
 * Holds a player's saved game state as a protobuf message and converts it to and from the binary
 * wire format. Scalar and string fields sit behind properties, while repeated fields are exposed
 * as read-only list references that callers fill in place. WriteTo and CalculateSize walk the
 * fields in the same order and skip any scalar or string still at its default, so a zero or empty
 * value costs nothing on the wire. Parsing goes through Parser, which creates an empty instance
 * and feeds it to MergeFrom(CodedInputStream); tags it does not recognise are kept in
 * _unknownFields and written back out unchanged.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
/// <summary>
///  Used for getting and storing player information
/// </summary>
public sealed class GameStatus : pb::IMessage<GameStatus>
{
  /// <summary>
  /// Shared parser; its factory returns a fresh empty message each time, so parsing never reuses or
  /// mutates an existing instance.
  /// </summary>
  private static readonly pb::MessageParser<GameStatus> _parser = new pb::MessageParser<GameStatus>(() => new GameStatus());
  /// <summary>
  /// Stays null until an unrecognised tag is read or merged; WriteTo, CalculateSize and GetHashCode
  /// each check for null before using it.
  /// </summary>
  private pb::UnknownFieldSet _unknownFields;

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GameStatus() {
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GameStatus(GameStatus other) : this() {
    // Each repeated field gets a new list through Clone rather than sharing the reference, so
    // adding to or removing from the copy's lists leaves the original's lists untouched; strings
    // and ints are assigned directly.
    resources_ = other.resources_.Clone();
    quests_ = other.quests_.Clone();
    nextQuestTimestamp_ = other.nextQuestTimestamp_;
    playerName_ = other.playerName_;
    firstLaunchTimestamp_ = other.firstLaunchTimestamp_;
    playerId_ = other.playerId_;
    ownedVehicles_ = other.ownedVehicles_.Clone();
    selectedVehicle_ = other.selectedVehicle_;
    forcedQuests_ = other.forcedQuests_.Clone();
    tutorialStatus_ = other.tutorialStatus_;
    playerLevel_ = other.playerLevel_;
    currentDay_ = other.currentDay_;
    currentDayRaceCoins_ = other.currentDayRaceCoins_;
    currentOffers_ = other.currentOffers_.Clone();
    _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pb::MessageParser<GameStatus> Parser { get { return _parser; } }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public static pbr::MessageDescriptor Descriptor {
    // Looked up by position among the message types of GameDataReflection's file descriptor, so
    // this index must follow the order of messages in that descriptor.
    get { return global::GameDataReflection.Descriptor.MessageTypes[4]; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  pbr::MessageDescriptor pb::IMessage.Descriptor {
    get { return Descriptor; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public GameStatus Clone() {
    return new GameStatus(this);
  }

  /// <summary>Field number for the "resources" field.</summary>
  public const int ResourcesFieldNumber = 1;
  /// <summary>
  /// Tag 10 is field number 1 shifted left by three bits with wire type 2 (length-delimited): 1
  /// &lt;&lt; 3 | 2 = 10. The other message codecs follow the same rule, for example 7 &lt;&lt; 3 |
  /// 2 = 58.
  /// </summary>
  private static readonly pb::FieldCodec<global::ResourceData> _repeated_resources_codec
      = pb::FieldCodec.ForMessage(10, global::ResourceData.Parser);
  private readonly pbc::RepeatedField<global::ResourceData> resources_ = new pbc::RepeatedField<global::ResourceData>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<global::ResourceData> Resources {
    get { return resources_; }
  }

  /// <summary>Field number for the "quests" field.</summary>
  public const int QuestsFieldNumber = 2;
  private static readonly pb::FieldCodec<global::QuestData> _repeated_quests_codec
      = pb::FieldCodec.ForMessage(18, global::QuestData.Parser);
  private readonly pbc::RepeatedField<global::QuestData> quests_ = new pbc::RepeatedField<global::QuestData>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<global::QuestData> Quests {
    get { return quests_; }
  }

  /// <summary>Field number for the "next_quest_timestamp" field.</summary>
  public const int NextQuestTimestampFieldNumber = 3;
  private int nextQuestTimestamp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int NextQuestTimestamp {
    get { return nextQuestTimestamp_; }
    set {
      nextQuestTimestamp_ = value;
    }
  }

  /// <summary>Field number for the "player_name" field.</summary>
  public const int PlayerNameFieldNumber = 4;
  /// <summary>
  /// Starts as the empty string rather than null, so the Length checks in WriteTo, CalculateSize,
  /// GetHashCode and MergeFrom never meet a null.
  /// </summary>
  private string playerName_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string PlayerName {
    get { return playerName_; }
    set {
      // Rejects null by throwing, which keeps the non-null rule above; to clear the name, assign
      // an empty string.
      playerName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "first_launch_timestamp" field.</summary>
  public const int FirstLaunchTimestampFieldNumber = 5;
  private int firstLaunchTimestamp_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int FirstLaunchTimestamp {
    get { return firstLaunchTimestamp_; }
    set {
      firstLaunchTimestamp_ = value;
    }
  }

  /// <summary>Field number for the "player_id" field.</summary>
  public const int PlayerIdFieldNumber = 6;
  private string playerId_ = "";
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public string PlayerId {
    get { return playerId_; }
    set {
      playerId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
    }
  }

  /// <summary>Field number for the "owned_vehicles" field.</summary>
  public const int OwnedVehiclesFieldNumber = 7;
  private static readonly pb::FieldCodec<global::VehicleData> _repeated_ownedVehicles_codec
      = pb::FieldCodec.ForMessage(58, global::VehicleData.Parser);
  private readonly pbc::RepeatedField<global::VehicleData> ownedVehicles_ = new pbc::RepeatedField<global::VehicleData>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<global::VehicleData> OwnedVehicles {
    get { return ownedVehicles_; }
  }

  /// <summary>Field number for the "selected_vehicle" field.</summary>
  public const int SelectedVehicleFieldNumber = 8;
  private int selectedVehicle_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int SelectedVehicle {
    get { return selectedVehicle_; }
    set {
      selectedVehicle_ = value;
    }
  }

  /// <summary>Field number for the "forced_quests" field.</summary>
  public const int ForcedQuestsFieldNumber = 9;
  /// <summary>
  /// Strings are length-delimited too: 9 &lt;&lt; 3 | 2 = 74.
  /// </summary>
  private static readonly pb::FieldCodec<string> _repeated_forcedQuests_codec
      = pb::FieldCodec.ForString(74);
  private readonly pbc::RepeatedField<string> forcedQuests_ = new pbc::RepeatedField<string>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<string> ForcedQuests {
    get { return forcedQuests_; }
  }

  /// <summary>Field number for the "tutorial_status" field.</summary>
  public const int TutorialStatusFieldNumber = 10;
  private int tutorialStatus_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int TutorialStatus {
    get { return tutorialStatus_; }
    set {
      tutorialStatus_ = value;
    }
  }

  /// <summary>Field number for the "player_level" field.</summary>
  public const int PlayerLevelFieldNumber = 20;
  /// <summary>
  /// Field 20 is the first field whose tag, 20 &lt;&lt; 3 = 160, needs two varint bytes, which is
  /// why WriteTo emits two raw bytes and CalculateSize adds 2 for it.
  /// </summary>
  private int playerLevel_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int PlayerLevel {
    get { return playerLevel_; }
    set {
      playerLevel_ = value;
    }
  }

  /// <summary>Field number for the "current_day" field.</summary>
  public const int CurrentDayFieldNumber = 100;
  private int currentDay_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CurrentDay {
    get { return currentDay_; }
    set {
      currentDay_ = value;
    }
  }

  /// <summary>Field number for the "current_day_race_coins" field.</summary>
  public const int CurrentDayRaceCoinsFieldNumber = 101;
  private int currentDayRaceCoins_;
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CurrentDayRaceCoins {
    get { return currentDayRaceCoins_; }
    set {
      currentDayRaceCoins_ = value;
    }
  }

  /// <summary>Field number for the "current_offers" field.</summary>
  public const int CurrentOffersFieldNumber = 200;
  /// <summary>
  /// Field 200 as a message gives tag 200 &lt;&lt; 3 | 2 = 1602, the value the parser switches on.
  /// </summary>
  private static readonly pb::FieldCodec<global::OfferStatus> _repeated_currentOffers_codec
      = pb::FieldCodec.ForMessage(1602, global::OfferStatus.Parser);
  private readonly pbc::RepeatedField<global::OfferStatus> currentOffers_ = new pbc::RepeatedField<global::OfferStatus>();
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public pbc::RepeatedField<global::OfferStatus> CurrentOffers {
    get { return currentOffers_; }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override bool Equals(object other) {
    // Any argument that is not a GameStatus becomes null through the as cast and so compares
    // unequal.
    return Equals(other as GameStatus);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public bool Equals(GameStatus other) {
    if (ReferenceEquals(other, null)) {
      return false;
    }
    if (ReferenceEquals(other, this)) {
      return true;
    }
    // RepeatedField.Equals compares element by element in order, so two messages holding the same
    // entries in a different order are not equal.
    if(!resources_.Equals(other.resources_)) return false;
    if(!quests_.Equals(other.quests_)) return false;
    if (NextQuestTimestamp != other.NextQuestTimestamp) return false;
    if (PlayerName != other.PlayerName) return false;
    if (FirstLaunchTimestamp != other.FirstLaunchTimestamp) return false;
    if (PlayerId != other.PlayerId) return false;
    if(!ownedVehicles_.Equals(other.ownedVehicles_)) return false;
    if (SelectedVehicle != other.SelectedVehicle) return false;
    if(!forcedQuests_.Equals(other.forcedQuests_)) return false;
    if (TutorialStatus != other.TutorialStatus) return false;
    if (PlayerLevel != other.PlayerLevel) return false;
    if (CurrentDay != other.CurrentDay) return false;
    if (CurrentDayRaceCoins != other.CurrentDayRaceCoins) return false;
    if(!currentOffers_.Equals(other.currentOffers_)) return false;
    // Unknown fields take part too, so two messages with identical known fields but different
    // unrecognised data are unequal.
    return Equals(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override int GetHashCode() {
    int hash = 1;
    hash ^= resources_.GetHashCode();
    hash ^= quests_.GetHashCode();
    // Scalars and strings at their default are left out of the hash, just as WriteTo omits them,
    // while a repeated field always mixes in its own hash even when empty.
    if (NextQuestTimestamp != 0) hash ^= NextQuestTimestamp.GetHashCode();
    if (PlayerName.Length != 0) hash ^= PlayerName.GetHashCode();
    if (FirstLaunchTimestamp != 0) hash ^= FirstLaunchTimestamp.GetHashCode();
    if (PlayerId.Length != 0) hash ^= PlayerId.GetHashCode();
    hash ^= ownedVehicles_.GetHashCode();
    if (SelectedVehicle != 0) hash ^= SelectedVehicle.GetHashCode();
    hash ^= forcedQuests_.GetHashCode();
    if (TutorialStatus != 0) hash ^= TutorialStatus.GetHashCode();
    if (PlayerLevel != 0) hash ^= PlayerLevel.GetHashCode();
    if (CurrentDay != 0) hash ^= CurrentDay.GetHashCode();
    if (CurrentDayRaceCoins != 0) hash ^= CurrentDayRaceCoins.GetHashCode();
    hash ^= currentOffers_.GetHashCode();
    if (_unknownFields != null) {
      hash ^= _unknownFields.GetHashCode();
    }
    return hash;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public override string ToString() {
    return pb::JsonFormatter.ToDiagnosticString(this);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void WriteTo(pb::CodedOutputStream output) {
    // Fields are written in field-number order; an empty repeated field writes nothing.
    resources_.WriteTo(output, _repeated_resources_codec);
    quests_.WriteTo(output, _repeated_quests_codec);
    if (NextQuestTimestamp != 0) {
      // Tag 24 is field 3 with wire type 0 (varint): 3 << 3 = 24. Zero is skipped because a
      // missing field reads back as zero anyway.
      output.WriteRawTag(24);
      output.WriteInt32(NextQuestTimestamp);
    }
    if (PlayerName.Length != 0) {
      output.WriteRawTag(34);
      output.WriteString(PlayerName);
    }
    if (FirstLaunchTimestamp != 0) {
      output.WriteRawTag(40);
      output.WriteInt32(FirstLaunchTimestamp);
    }
    if (PlayerId.Length != 0) {
      output.WriteRawTag(50);
      output.WriteString(PlayerId);
    }
    ownedVehicles_.WriteTo(output, _repeated_ownedVehicles_codec);
    if (SelectedVehicle != 0) {
      output.WriteRawTag(64);
      output.WriteInt32(SelectedVehicle);
    }
    forcedQuests_.WriteTo(output, _repeated_forcedQuests_codec);
    if (TutorialStatus != 0) {
      output.WriteRawTag(80);
      output.WriteInt32(TutorialStatus);
    }
    if (PlayerLevel != 0) {
      // The two bytes are the varint form of tag 160: the low seven bits, 32, with the
      // continuation bit 128 set give 160, then 160 >> 7 = 1.
      output.WriteRawTag(160, 1);
      output.WriteInt32(PlayerLevel);
    }
    if (CurrentDay != 0) {
      // Field 100 gives tag 800, written as varint bytes 160 and 6: 800 & 127 = 32, plus the
      // continuation bit 128 is 160, then 800 >> 7 = 6.
      output.WriteRawTag(160, 6);
      output.WriteInt32(CurrentDay);
    }
    if (CurrentDayRaceCoins != 0) {
      // Field 101 gives tag 808: 808 & 127 = 40, plus 128 is 168, and 808 >> 7 = 6.
      output.WriteRawTag(168, 6);
      output.WriteInt32(CurrentDayRaceCoins);
    }
    currentOffers_.WriteTo(output, _repeated_currentOffers_codec);
    if (_unknownFields != null) {
      // Unrecognised data from an earlier parse is appended after the known fields so it survives
      // a parse and write round trip.
      _unknownFields.WriteTo(output);
    }
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public int CalculateSize() {
    // Returns the byte count of what WriteTo emits, so the two must stay in step: each condition
    // and tag length here mirrors one there, and a change to one needs the same change in the
    // other.
    int size = 0;
    size += resources_.CalculateSize(_repeated_resources_codec);
    size += quests_.CalculateSize(_repeated_quests_codec);
    if (NextQuestTimestamp != 0) {
      // The leading 1 is the one-byte tag; ComputeInt32Size adds the varint length of the value,
      // and a negative int32 takes ten bytes.
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(NextQuestTimestamp);
    }
    if (PlayerName.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerName);
    }
    if (FirstLaunchTimestamp != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(FirstLaunchTimestamp);
    }
    if (PlayerId.Length != 0) {
      size += 1 + pb::CodedOutputStream.ComputeStringSize(PlayerId);
    }
    size += ownedVehicles_.CalculateSize(_repeated_ownedVehicles_codec);
    if (SelectedVehicle != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(SelectedVehicle);
    }
    size += forcedQuests_.CalculateSize(_repeated_forcedQuests_codec);
    if (TutorialStatus != 0) {
      size += 1 + pb::CodedOutputStream.ComputeInt32Size(TutorialStatus);
    }
    if (PlayerLevel != 0) {
      // Tags of fields 20, 100 and 101 each take two bytes, hence 2 rather than 1.
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(PlayerLevel);
    }
    if (CurrentDay != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(CurrentDay);
    }
    if (CurrentDayRaceCoins != 0) {
      size += 2 + pb::CodedOutputStream.ComputeInt32Size(CurrentDayRaceCoins);
    }
    size += currentOffers_.CalculateSize(_repeated_currentOffers_codec);
    if (_unknownFields != null) {
      size += _unknownFields.CalculateSize();
    }
    return size;
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(GameStatus other) {
    // A null source leaves this message unchanged.
    if (other == null) {
      return;
    }
    // Repeated fields are appended, not replaced, so merging the same source twice duplicates its
    // entries.
    resources_.Add(other.resources_);
    quests_.Add(other.quests_);
    // A scalar or string is copied only when the source holds a non-default value, so a source
    // field set to zero or empty cannot clear a value here.
    if (other.NextQuestTimestamp != 0) {
      NextQuestTimestamp = other.NextQuestTimestamp;
    }
    if (other.PlayerName.Length != 0) {
      PlayerName = other.PlayerName;
    }
    if (other.FirstLaunchTimestamp != 0) {
      FirstLaunchTimestamp = other.FirstLaunchTimestamp;
    }
    if (other.PlayerId.Length != 0) {
      PlayerId = other.PlayerId;
    }
    ownedVehicles_.Add(other.ownedVehicles_);
    if (other.SelectedVehicle != 0) {
      SelectedVehicle = other.SelectedVehicle;
    }
    forcedQuests_.Add(other.forcedQuests_);
    if (other.TutorialStatus != 0) {
      TutorialStatus = other.TutorialStatus;
    }
    if (other.PlayerLevel != 0) {
      PlayerLevel = other.PlayerLevel;
    }
    if (other.CurrentDay != 0) {
      CurrentDay = other.CurrentDay;
    }
    if (other.CurrentDayRaceCoins != 0) {
      CurrentDayRaceCoins = other.CurrentDayRaceCoins;
    }
    currentOffers_.Add(other.currentOffers_);
    // Unknown fields from the source are added to this message's own set.
    _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
  }

  [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
  public void MergeFrom(pb::CodedInputStream input) {
    uint tag;
    // ReadTag returns 0 at the end of the input, which ends the loop; each other tag selects one
    // field, and a scalar seen twice keeps its last value.
    while ((tag = input.ReadTag()) != 0) {
      switch(tag) {
        default:
          // An unknown tag's value is read in full and stored, so the stream stays aligned on the
          // next tag and the data is kept for WriteTo.
          _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, input);
          break;
        case 10: {
          // AddEntriesFrom appends the decoded entries each time the tag appears, so entries
          // spread across the stream all accumulate in order.
          resources_.AddEntriesFrom(input, _repeated_resources_codec);
          break;
        }
        case 18: {
          quests_.AddEntriesFrom(input, _repeated_quests_codec);
          break;
        }
        case 24: {
          NextQuestTimestamp = input.ReadInt32();
          break;
        }
        case 34: {
          PlayerName = input.ReadString();
          break;
        }
        case 40: {
          FirstLaunchTimestamp = input.ReadInt32();
          break;
        }
        case 50: {
          PlayerId = input.ReadString();
          break;
        }
        case 58: {
          ownedVehicles_.AddEntriesFrom(input, _repeated_ownedVehicles_codec);
          break;
        }
        case 64: {
          SelectedVehicle = input.ReadInt32();
          break;
        }
        case 74: {
          forcedQuests_.AddEntriesFrom(input, _repeated_forcedQuests_codec);
          break;
        }
        case 80: {
          TutorialStatus = input.ReadInt32();
          break;
        }
        // Case values are whole tags, not the raw bytes written by WriteTo: 160 here is field 20,
        // 800 is field 100 and 808 is field 101.
        case 160: {
          PlayerLevel = input.ReadInt32();
          break;
        }
        case 800: {
          CurrentDay = input.ReadInt32();
          break;
        }
        case 808: {
          CurrentDayRaceCoins = input.ReadInt32();
          break;
        }
        case 1602: {
          // Tag 1602 is field 200; a field number between 101 and 200 does not exist in this
          // message and would go to the default branch.
          currentOffers_.AddEntriesFrom(input, _repeated_currentOffers_codec);
          break;
        }
      }
    }
  }
}
#endregion


#endregion Designer generated code
