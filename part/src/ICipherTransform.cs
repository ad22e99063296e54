/*
 * Declares a block cipher transform with input and output block sizes and a caller-supplied random
 * generator.
 */
using System.Security.Cryptography;

internal interface ICipherTransform {
    int GetBlockSize();

    int GetOutputBlockSize();

    int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset, RandomNumberGenerator random);
}
