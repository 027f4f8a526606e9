/*
 * Holds gameplay, movement, lighting and body-shape values sent by the server, exposed through a
 * static Instance that stays null until Initialize runs. Initialize decompresses the raw bytes,
 * parses the text as JSON and builds a new instance. The constructor lets the base helper fill the
 * automatic fields from that JSON. It then derives the fields marked NonAutoVariable: a light
 * color and a set of body corner points with their bounding box.
 */
using System.Collections.Generic;
using UnityEngine;

[General.Settings.AutoVariable]
public class ServerProvidedSettings : General.Settings.VariablesHelper
{
    private static ServerProvidedSettings instance;
    public static ServerProvidedSettings Instance { get { return instance; } }

    public static void Initialize(Welremex.ByteReader raw)
    {
        // The payload is a compressed block containing a JSON string. The reader and the
        // decompressed buffer are disposed once parsing ends.
        using (Welremex.ByteReader json = raw.ReadCompressed())
        {
            using (System.IO.StreamReader reader = json.ReadStringAsReader())
            {
                Welremex.JSON.JSONNode jsonNode = Welremex.JSON.JSON.DeserializeFromReader(reader, true);
                instance = new ServerProvidedSettings(jsonNode);
            }
        }
    }

    public bool AutoBuildEnabled;
    public float AutoBuildCooldown;
    public float BuildDistance;
    
    public float BodyDepth;
    public float BodyWidth;
    public float LengthEyesToTop;
    public float LengthFeetToEyes;
    public float LengthFeetToGround;

    public float JumpCooldown;
    public float JumpPower;
    public float Gravity;

    public float FlySpeedBase;
    public float FlySpeedBoost;
    public float FlySpeedSlower;
    
    public float MovePower;
    public float MovePowerCrouch;
    public float MovePowerSprint;
    
    public float DragPowerGrounded;
    public float DragPowerGroundedNotMoving;
    public float DragPowerUngrounded;
    public float DragPowerVertical;

    public float DragPowerFeetWater;
    public float DragPowerHeadWater;
    public float DragPowerWaterVertical;
    
    public float SwimUpPowerFull;
    public float SwimUpPowerOnCooldown;
    public float SwimUpPowerCooldown;
    public float SwimUpPowerPartial;

    public float UngroundedControl;

    public float LightRange;
    public float LightColorR;
    public float LightColorG;
    public float LightColorB;
    public float LightIntensity;

    public float FallDamageSafeSpeed;
    public float FallDamageBaseDamage;
    public float FallDamagePerUnit;

    public float FootStepCooldown;

    public float ColonistMovementSpeed;

    public float StandardMonsterMovementSpeed;

    /// <summary>
    /// Fields with this attribute are computed in the constructor from the loaded values instead of
    /// being read from the JSON.
    /// </summary>
    [General.Settings.NonAutoVariable]
    public Color LightColor;

    [General.Settings.NonAutoVariable]
    public List<Vector3> BodyPoints;
    [General.Settings.NonAutoVariable]
    public Vector3 BodyPointsMin;
    [General.Settings.NonAutoVariable]
    public Vector3 BodyPointsMax;

    public ServerProvidedSettings(Welremex.JSON.JSONNode node)
    {
        this.rootSettingsNode = node;
        // The root node must be assigned first, because LoadAutoVariables reads the field values
        // from it.
        this.LoadAutoVariables(this, false);

        LightColor = new Color(LightColorR, LightColorG, LightColorB);

        // Width and depth are used as half-extents around an origin at eye level: the top sits
        // LengthEyesToTop above it and the feet sit LengthFeetToEyes below it.
        float width = this.BodyWidth;
        float eyesHeight = LengthEyesToTop;
        float depth = this.BodyDepth;
        float eyeToFeet = LengthFeetToEyes;
        float halfFeetEyes = 0.5f * eyeToFeet;
        // There are twelve corners on three horizontal layers: top of head, halfway down to the
        // feet, and feet. For example, width 0.3, depth 0.3, eyes-to-top 0.2 and feet-to-eyes 1.6
        // put the layers at y 0.2, -0.8 and -1.6.
        BodyPoints = new List<Vector3>()
        {
            new Vector3(width, eyesHeight, depth),
            new Vector3(width, eyesHeight, -depth),
            new Vector3(-width, eyesHeight, depth),
            new Vector3(-width, eyesHeight, -depth),


            new Vector3(width, -halfFeetEyes, -depth),
            new Vector3(-width, -halfFeetEyes, depth),
            new Vector3(-width, -halfFeetEyes, -depth),
            new Vector3(width, -halfFeetEyes, depth),




            new Vector3 (width, -eyeToFeet, depth),
            new Vector3 (width, -eyeToFeet, -depth),
            new Vector3 (-width, -eyeToFeet, depth),
            new Vector3 (-width, -eyeToFeet, -depth)
        };

        // These are the extremes of BodyPoints. With the example values above, the min is
        // (-0.3,-1.6,-0.3) and the max is (0.3,0.2,0.3).
        this.BodyPointsMin = new Vector3(-width, -eyeToFeet, -depth);
        this.BodyPointsMax = new Vector3(width, eyesHeight, depth);
    }
}
