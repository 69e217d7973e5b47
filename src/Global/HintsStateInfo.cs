using Shared.Serialization;

// Which help messages the user has already seen.
public class HintsStateInfo : ISerializable
{
    // Indexed by CareerTutorialOverlay.TutorialType
    public bool[] careerTutorialNotificationsShown = new bool[(int)Menus.CareerTutorialOverlay.TutorialType.Count];
    public bool initialHelpScreenMessageShown;

    public void Serialize(IBasicSerializer serializer, string attribName)
    {
        serializer.StartObject(attribName);
        serializer.Serialize("initialHelpScreenMessageShown", initialHelpScreenMessageShown);
        for (int i = 0; i < careerTutorialNotificationsShown.Length; i++)
        {
            serializer.Serialize(string.Format("careerTutorialNotificationsShown[{0}]", i), careerTutorialNotificationsShown[i]);
        }
        serializer.EndObject(attribName);
    }

    public bool Deserialize(IBasicDeserializer deserializer)
    {
        bool success = deserializer.Deserialize("initialHelpScreenMessageShown", ref initialHelpScreenMessageShown);
        for (int i = 0; i < careerTutorialNotificationsShown.Length; i++)
        {
            success &= deserializer.Deserialize(string.Format("careerTutorialNotificationsShown[{0}]", i), ref careerTutorialNotificationsShown[i]);
        }
        return success;
    }
}
