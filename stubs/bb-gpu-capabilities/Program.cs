// STAND-IN for the port's bin\bb-gpu-capabilities.exe, which lists the machine's
// GPUs, displays and gamepads. It reads no hardware: it prints one fixed row,
// tab-separated, in the fields the launcher parses.

switch (args)
{
    case ["--gpus"]:
        // id, vendor, device, name, primary
        Console.WriteLine("0\t0000\t0000\tStand-in GPU\t1");
        return 0;
    case ["--displays"]:
        // name, WIDTHxHEIGHT, primary
        Console.WriteLine("Stand-in display\t1920x1080\t1");
        return 0;
    case ["--gamepads"]:
        // id, name
        Console.WriteLine("0\tStand-in gamepad");
        return 0;
    default:
        Console.Error.WriteLine("usage: bb-gpu-capabilities --gpus | --displays | --gamepads");
        return 2;
}
