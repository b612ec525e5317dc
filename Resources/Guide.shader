// Blank placeholder: the engine stand-in draws nothing.
Shader "Brickwork/Guide" { SubShader { Pass { } } }
