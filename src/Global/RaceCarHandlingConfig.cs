/*
 * Translates between a RaceCar's raw physics parameters and a set of handling values, most of them
 * normalized to 0..1. AnalyzeCarConfig reads the car and maps each raw value onto its slider by
 * inverting a linear range, (value - min) / (max - min), using the constants below. ApplyCarConfig
 * runs the other way with Mathf.Lerp and also writes several tyre values derived from the same
 * slider. Weight, traction, torque and the three gearbox values are copied unchanged both ways.
 * Mathf.Lerp clamps its t to 0..1 but Analyze does not clamp, so a raw value outside its range
 * yields a slider below 0 or above 1, which Apply then clamps.
 */
using System;
using UnityEngine;
using Vehicle;
using Shared.Vehicle;

[Serializable]
public class RaceCarHandlingConfig
{
    // Fields requested by users
    public float weight = 1000.0f;
    public DriveWheelsType traction = DriveWheelsType.RearWheelDrive;
    /// <summary>
    /// carFrictionCoef, tyreForwardEfficiency, steeringTraction and the drift fields are positions
    /// within a range, not physical values: 0 selects the min constant of that range and 1 the max
    /// constant.
    /// </summary>
    public float carFrictionCoef = 0.5f;
    public float tyreForwardEfficiency = 0.5f;
    /// <summary>
    /// maxEngineTorque, gearChangeTime, transmissionEfficiency and gearboxDifferentialRatio hold
    /// raw car values and are copied directly in both methods.
    /// </summary>
    public float maxEngineTorque = 400.0f;
    public float gearChangeTime = 0.2f;
    public float transmissionEfficiency = 0.75f;
    public float gearboxDifferentialRatio = 3.5f;
    public float steeringTraction = 0.5f;
    public float easeToEnterDriftSteering = 0.5f;
    public float timeToEnterDriftSteering = 0.5f;
    public float easeToDriftAtLowSpeeds = 0.5f;
    public float easeToKeepDrift = 0.5f;
    /// <summary>
    /// speedLossInDrift is measured against a range that itself shifts with easeToKeepDrift, so
    /// changing easeToKeepDrift alone also changes the resulting forward ratio.
    /// </summary>
    public float speedLossInDrift = 0.5f;
    public float speedToRecoverAfterDrift = 0.25f;

    // Hardcoded ranges
    public const float MinDragMultiplierZ = 0.005f;
    public const float MaxDragMultiplierZ = 0.045f;

    public const float MinEngineTorque = 50.0f;
    public const float MaxEngineTorque = 700.0f;

    public const float MinGearChangeTime = 0.0f;
    public const float MaxGearChangeTime = 0.3f;

    public const float MinTransmissionEfficiency = 0.5f;
    public const float MaxTransmissionEfficiency = 1.0f;

    public const float MinGearboxDifferentialRatio = 2.5f;
    public const float MaxGearboxDifferentialRatio = 5.0f;

    public const float MinForwardFrictionExtremumValue = 1.0f;
    public const float MaxForwardFrictionExtremumValue = 2.0f;

    // Track asset
    public const float SidewaysAsymptoteSlipMin = 0.25f;
    public const float SidewaysAsymptoteSlipMax = 1.0f;

    public const float SidewaysExtremumSlipMin = 0.05f;
    public const float SidewaysExtremumSlipMax = 0.15f;

    /// <summary>
    /// Each sideways friction value has its own range, and ApplyCarConfig moves all of them
    /// together with steeringTraction.
    /// </summary>
    public const float SidewaysFrictionExtremumMin_Min = 0.25f;
    public const float SidewaysFrictionExtremumMin_Max = 1.0f;
    public const float SidewaysFrictionExtremumMax_Min = 0.5f;
    public const float SidewaysFrictionExtremumMax_Max = 1.0f;
    
    public const float SidewaysFrictionAsymptoteMin_Min = 0.25f;
    public const float SidewaysFrictionAsymptoteMin_Max = 0.75f;
    public const float SidewaysFrictionAsymptoteMax_Min = 0.5f;
    public const float SidewaysFrictionAsymptoteMax_Max = 1.5f;

    // Car attributes
    public const float MinConstantSteeringFrictionFactor = 1.0f;
    public const float MaxConstantSteeringFrictionFactor = 3.0f;

    public const float MinTimeSteeringForMaxConstantSteering = 0.25f;
    public const float MaxTimeSteeringForMaxConstantSteering = 1f;

    /// <summary>
    /// Fixed fraction that ties the start of constant steering to its full-effect time; no slider
    /// controls it.
    /// </summary>
    public const float FactorForTimeSteeringToStartConstantSteering = 0.4f;

    public const float MinSpeedForMinSidewaysFriction = 50f;
    public const float MaxSpeedForMinSidewaysFriction = 250f;

    public const float MinDriftLateralForce = 20f;
    public const float MaxDriftLateralForce = 60f;

    public const float MinDriftForwardRatioMinLatForce = 0.25f;
    public const float MaxDriftForwardRatioMinLatForce = 1f;

    public const float MinDriftForwardRatioMaxLatForce = 0.1f;
    public const float MaxDriftForwardRatioMaxLatForce = 0.5f;

    public const float MinExtraLateralFrictionNoSteering = 0.25f;
    public const float MaxExtraLateralFrictionNoSteering = 1.5f;

    public void AnalyzeCarConfig(RaceCar car)
    {
        weight = car.mass;
        traction = car.tractionType;

        // Example: a dragMultiplier.z of 0.025 gives (0.025 - 0.005) / 0.04 = 0.5.
        carFrictionCoef = (car.dragMultiplier.z - MinDragMultiplierZ) / (MaxDragMultiplierZ - MinDragMultiplierZ);

        maxEngineTorque = car.engine.torqueMultiplier;

        gearChangeTime = car.gearbox.gearChangeTime;
        transmissionEfficiency = car.gearbox.transmissionEfficiency;
        gearboxDifferentialRatio = car.gearbox.differentialRatio;

        tyreForwardEfficiency = (car.tyreConfig.forwardFrictionExtremumValue - MinForwardFrictionExtremumValue) / (MaxForwardFrictionExtremumValue - MinForwardFrictionExtremumValue);

        // steeringTraction is recovered from sidewaysAsymptoteSlip alone, although ApplyCarConfig
        // sets five more sideways values from it.
        steeringTraction = (car.tyreConfig.sidewaysAsymptoteSlip - SidewaysAsymptoteSlipMin) / (SidewaysAsymptoteSlipMax - SidewaysAsymptoteSlipMin);

        easeToEnterDriftSteering = (car.tyreConfig.constantSteeringFrictionFactor - MinConstantSteeringFrictionFactor) / (MaxConstantSteeringFrictionFactor - MinConstantSteeringFrictionFactor);
        timeToEnterDriftSteering = (car.tyreConfig.timeSteeringForMaxConstantSteering - MinTimeSteeringForMaxConstantSteering) / (MaxTimeSteeringForMaxConstantSteering - MinTimeSteeringForMaxConstantSteering);

        easeToDriftAtLowSpeeds = (car.tyreConfig.speedForMinSidewaysFriction - MinSpeedForMinSidewaysFriction) / (MaxSpeedForMinSidewaysFriction - MinSpeedForMinSidewaysFriction);

        easeToKeepDrift = (car.driftingLateralForceMassFactor - MinDriftLateralForce) / (MaxDriftLateralForce - MinDriftLateralForce);

        // The forward-ratio range depends on easeToKeepDrift, so easeToKeepDrift must be computed
        // first; with easeToKeepDrift 0.5 the range runs from 0.175 to 0.75.
        float minVal = Mathf.Lerp(MinDriftForwardRatioMinLatForce, MinDriftForwardRatioMaxLatForce, easeToKeepDrift);
        float maxVal = Mathf.Lerp(MaxDriftForwardRatioMinLatForce, MaxDriftForwardRatioMaxLatForce, easeToKeepDrift);
        // This is the inverse of the Lerp in ApplyCarConfig. The range cannot collapse, because
        // Lerp keeps minVal within 0.1..0.25 and maxVal within 0.5..1.
        speedLossInDrift = (car.driftingForwardForceRatio - minVal)/(maxVal - minVal);

        speedToRecoverAfterDrift = (car.tyreConfig.extraLateralFrictionNoSteering - MinExtraLateralFrictionNoSteering) / (MaxExtraLateralFrictionNoSteering - MinExtraLateralFrictionNoSteering);
    }

    public void ApplyCarConfig(RaceCar car)
    {
        car.mass = weight;
        car.tractionType = traction;

        // Example: carFrictionCoef 0.5 gives 0.005 + 0.5 * 0.04 = 0.025, which AnalyzeCarConfig
        // maps back to 0.5.
        car.dragMultiplier.z = Mathf.Lerp(MinDragMultiplierZ, MaxDragMultiplierZ, carFrictionCoef);

        car.engine.torqueMultiplier = maxEngineTorque;

        car.gearbox.gearChangeTime = gearChangeTime;
        car.gearbox.transmissionEfficiency = transmissionEfficiency;
        car.gearbox.differentialRatio = gearboxDifferentialRatio;

        car.tyreConfig.forwardFrictionExtremumValue = Mathf.Lerp(MinForwardFrictionExtremumValue, MaxForwardFrictionExtremumValue, tyreForwardEfficiency);
        // The asymptote is always half the extremum and AnalyzeCarConfig does not read it back, so
        // it has no setting of its own.
        car.tyreConfig.forwardFrictionAsymptoteValue = 0.5f * car.tyreConfig.forwardFrictionExtremumValue;

        // One slider drives six sideways tyre values, and only this first one is used to recover
        // steeringTraction.
        car.tyreConfig.sidewaysAsymptoteSlip = Mathf.Lerp(SidewaysAsymptoteSlipMin, SidewaysAsymptoteSlipMax, steeringTraction);
        car.tyreConfig.sidewaysExtremumSlip = Mathf.Lerp(SidewaysExtremumSlipMin, SidewaysExtremumSlipMax, steeringTraction);
        car.tyreConfig.sidewaysFrictionAsymptoteMinValue = Mathf.Lerp(SidewaysFrictionAsymptoteMin_Min, SidewaysFrictionAsymptoteMin_Max, steeringTraction);
        car.tyreConfig.sidewaysFrictionAsymptoteMaxValue = Mathf.Lerp(SidewaysFrictionAsymptoteMax_Min, SidewaysFrictionAsymptoteMax_Max, steeringTraction);
        car.tyreConfig.sidewaysFrictionExtremumMinValue = Mathf.Lerp(SidewaysFrictionExtremumMin_Min, SidewaysFrictionExtremumMin_Max, steeringTraction);
        car.tyreConfig.sidewaysFrictionExtremumMaxValue = Mathf.Lerp(SidewaysFrictionExtremumMax_Min, SidewaysFrictionExtremumMax_Max, steeringTraction);

        car.tyreConfig.constantSteeringFrictionFactor = Mathf.Lerp(MinConstantSteeringFrictionFactor, MaxConstantSteeringFrictionFactor, easeToEnterDriftSteering);
        car.tyreConfig.timeSteeringForMaxConstantSteering = Mathf.Lerp(MinTimeSteeringForMaxConstantSteering, MaxTimeSteeringForMaxConstantSteering, timeToEnterDriftSteering);
        // The start time is derived as 0.4 of the max time. Example: timeToEnterDriftSteering 0.5
        // gives 0.25 + 0.5 * 0.75 = 0.625 s for max, so steering starts at 0.25 s.
        car.tyreConfig.timeSteeringToStartConstantSteering = FactorForTimeSteeringToStartConstantSteering * car.tyreConfig.timeSteeringForMaxConstantSteering;

        car.tyreConfig.speedForMinSidewaysFriction = Mathf.Lerp(MinSpeedForMinSidewaysFriction, MaxSpeedForMinSidewaysFriction, easeToDriftAtLowSpeeds);
        // The handbrake friction threshold always equals the sideways one.
        car.tyreConfig.speedForMinHandbrakeFriction = car.tyreConfig.speedForMinSidewaysFriction;

        car.driftingLateralForceMassFactor = Mathf.Lerp(MinDriftLateralForce, MaxDriftLateralForce, easeToKeepDrift);

        float minVal = Mathf.Lerp(MinDriftForwardRatioMinLatForce, MinDriftForwardRatioMaxLatForce, easeToKeepDrift);

        // less easeToKeepDrift means faster lateral recovery, and due to friction it will go faster forward.
        // Therefore we want as fast lateral recovery the easier it is to keep the drift.
        float maxVal = Mathf.Lerp(MaxDriftForwardRatioMinLatForce, MaxDriftForwardRatioMaxLatForce, easeToKeepDrift);
        // Example: easeToKeepDrift 0.5 gives minVal 0.175 and maxVal 0.75; speedLossInDrift 0.5
        // then sets the ratio to 0.175 + 0.5 * 0.575 = 0.4625.
        car.driftingForwardForceRatio = Mathf.Lerp(minVal, maxVal, speedLossInDrift);

        car.tyreConfig.extraLateralFrictionNoSteering = Mathf.Lerp(MinExtraLateralFrictionNoSteering, MaxExtraLateralFrictionNoSteering, speedToRecoverAfterDrift);
    }
}
