// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/ToyFace" { SubShader { Pass { } } }
