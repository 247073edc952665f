/// <summary>
/// Session steps Step1 through Step16 are numbered 0 to 15, and None is -1.
/// </summary>
internal enum SessionStep
{
    None = -1,

    Step1,

    Step2,

    Step3,

    Step4,

    Step5,

    Step6,

    Step7,

    Step8,

    Step9,

    Step10,

    Step11,

    Step12,

    Step13,

    Step14,

    Step15,

    Step16
}
