/*
 * Estimates a concentric cable lay-up: a mixed core is sized from the total cross-section of its
 * conductors divided by a packing fraction, then a single outer layer of equal wires is wound
 * around it. Calculate validates the settings, derives the core and outer diameters, the lay
 * pitches and the helix factors, and turns them into cut lengths for outer and core wires.
 * LayupSettings is the input with defaults, and LayupResult carries the numbers back together with
 * a fixed warning text.
 */
using System;
using System.Linq;
namespace ValmeLix.Models;
public sealed class LayupSettings{
    public LayDirection CoreDirection{get;set;}
    public double RunLengthMm{get;set;}=2000;
    public double ShieldedDiameterMm{get;set;}=3.5;public int ShieldedCount{get;set;}=2;
    public double Awg12DiameterMm{get;set;}=3.0;public int Awg12Count{get;set;}=2;
    public double Awg14DiameterMm{get;set;}=2.5;public int Awg14Count{get;set;}=2;
    public double Awg18DiameterMm{get;set;}=1.6;public int Awg18Count{get;set;}=3;
    public double Awg20DiameterMm{get;set;}=1.4;public int Awg20Count{get;set;}=18;
    public double PackingFraction{get;set;}=0.76;
    public double LayRatio{get;set;}=10.0;
    public double TerminationAllowanceMm{get;set;}=100;
}
public sealed class LayupResult{
    public string Warning{get;set;}="";
    public double CoreDiameterMm{get;set;}
    public double OuterDiameterMm{get;set;}
    public double OuterPitchMm{get;set;}
    public double CorePitchMm{get;set;}
    public int OuterPositions{get;set;}
    public int Fillers{get;set;}
    public int ExcessWires{get;set;}
    public double OuterWireCutMm{get;set;}
    public double CoreWireCutApproxMm{get;set;}
    public double OuterHelixFactor{get;set;}
    public double CoreHelixFactor{get;set;}
}
/// <summary>
/// Pure, stateless calculation. With the default settings it gives a core of about 9.08 mm, 22
/// outer positions (so 4 fillers for 18 wires), an outer helix factor of about 1.038 and an outer
/// cut of about 2175 mm.
/// </summary>
public static class ConcentricLayupCalculator{
    public static LayupResult Calculate(LayupSettings s){
        // Only the outer-layer wire diameter is range-checked here; core diameters are checked per
        // group below, and an outer count of zero is accepted.
        if(s.RunLengthMm<=0||s.RunLengthMm>100000||s.Awg20DiameterMm<=0||s.Awg20DiameterMm>25||s.PackingFraction<.55||s.PackingFraction>.9||s.LayRatio<4||s.LayRatio>40||s.TerminationAllowanceMm<0||s.TerminationAllowanceMm>10000)throw new ArgumentException("Controlla lunghezza, diametri, riempimento, passo e riserva.");
        var groups=new[]{(s.ShieldedCount,s.ShieldedDiameterMm),(s.Awg12Count,s.Awg12DiameterMm),(s.Awg14Count,s.Awg14DiameterMm),(s.Awg18Count,s.Awg18DiameterMm)};
        // A group with zero count skips the diameter check, so an unused group may hold any
        // diameter.
        if(groups.Any(g=>g.Item1<0||g.Item1>1000||(g.Item1>0&&(g.Item2<=0||g.Item2>25)))||s.Awg20Count<0||s.Awg20Count>1000)throw new ArgumentException("Quantità o diametro dei conduttori non valido.");
        double coreArea=groups.Sum(g=>g.Item1*Math.PI*g.Item2*g.Item2/4);
        // The area is zero only when every core group count is zero.
        if(coreArea<=0)throw new ArgumentException("Inserisci almeno un conduttore nel nucleo.");
        // Treats the core as a circle whose area equals the conductor area divided by the packing
        // fraction: with the defaults, 49.23 mm² / 0.76 gives 64.8 mm², which is 9.08 mm across.
        double coreDiameter=Math.Sqrt(4*coreArea/(Math.PI*s.PackingFraction));
        double outerDiameter=coreDiameter+2*s.Awg20DiameterMm;
        double outerPitch=outerDiameter*s.LayRatio;
        // This holds the diameter of the circle through the outer wire centres (core plus one
        // wire), so Math.PI*centerDiameter is that circle's circumference. With the defaults it is 10.48
        // mm, giving about 32.9 mm.
        double centerDiameter=coreDiameter+s.Awg20DiameterMm;
        // Lay angle of the outer wire from the axis: tan = circumference / pitch, about 0.277 with
        // the defaults.
        double angle=Math.Atan(Math.PI*centerDiameter/outerPitch);
        // Counts how many wire widths fit around the centre circle measured across the slanted
        // wire: 32.93 × cos(angle) 0.964 / 1.4 is 22.67, floored to 22. The result is never below
        // 1.
        int positions=Math.Max(1,(int)Math.Floor(Math.PI*centerDiameter*Math.Cos(angle)/s.Awg20DiameterMm));
        // Wire length per unit of cable length along a helix: √(1 + 0.277²) ≈ 1.038.
        double outerHelix=Math.Sqrt(1+Math.Pow(Math.PI*centerDiameter/outerPitch,2));
        double corePitch=Math.Max(coreDiameter*s.LayRatio,.01);
        double coreCenterRadius=coreDiameter*.5;
        // Uses half the core diameter as the winding circle, giving about 1.012 with the defaults.
        double coreHelix=Math.Sqrt(1+Math.Pow(Math.PI*coreCenterRadius/corePitch,2));
        return new LayupResult{
            CoreDiameterMm=coreDiameter,OuterDiameterMm=outerDiameter,OuterPitchMm=outerPitch,CorePitchMm=corePitch,
            OuterPositions=positions,Fillers=Math.Max(0,positions-s.Awg20Count),ExcessWires=Math.Max(0,s.Awg20Count-positions),
            OuterHelixFactor=outerHelix,CoreHelixFactor=coreHelix,
            OuterWireCutMm=s.RunLengthMm*outerHelix+s.TerminationAllowanceMm,
            CoreWireCutApproxMm=s.RunLengthMm*coreHelix+s.TerminationAllowanceMm,
            Warning="STIMA PRELIMINARE: nucleo misto approssimato per area; numero posizioni e passo non certificati. Verificare su campione reale prima di tagliare i fili. Il calcolo riguarda un tratto uniforme, non le diramazioni."
        };
    }
}
